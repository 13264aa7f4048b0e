using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.D3DCompiler;
using Vortice.MediaFoundation;
using Buffer = System.Buffer;

namespace StageLink.Client.Rendering;

/// <summary>
/// Présentateur D3D11 sur une fenêtre de surface. Reçoit soit un frame BGRA brut (chemin
/// NDI/GDI), soit directement une texture NV12 produite par le décodeur H.264 accéléré GPU
/// (conversion YUV->RGB faite par un shader, plus aucun passage CPU). Le matériel décide.
/// </summary>
public sealed class D3D11Presenter : IDisposable
{
  private enum FrameMode
  {
    None,
    Bgra,
    Nv12
  }

  // Vertex shader pleine-fenêtre (un seul triangle couvrant l'écran, sans VBO) + deux
  // pixel shader : un pour du BGRA déjà converti côté CPU (NDI ou capture écran), un
  // pour une texture NV12 sortant directement du décodeur H.264 accéléré GPU.
  private const string ShaderSource = @"
struct VSOutput
{
    float4 position : SV_POSITION;
    float2 uv : TEXCOORD0;
};

VSOutput VSMain(uint vertexId : SV_VertexID)
{
    VSOutput output;
    output.uv = float2((vertexId << 1) & 2, vertexId & 2);
    output.position = float4(output.uv * float2(2.0, -2.0) + float2(-1.0, 1.0), 0.0, 1.0);
    return output;
}

Texture2D videoTexture : register(t0);
SamplerState videoSampler : register(s0);

float4 PSMain(VSOutput input) : SV_TARGET
{
    return videoTexture.Sample(videoSampler, input.uv);
}

// Le decodeur D3D11-aware sort directement une texture NV12 (deux
// plans, luma+chroma) - vue ici comme deux textures a plan unique (R8 pour Y,
// R8G8 pour UV) sur la MEME ressource. Conversion BT.601 full-range (Windows
// Graphics Capture/Media Foundation sortent du 0-255 complet, pas la plage TV
// 16-235) directement sur GPU, plus aucune conversion couleur en C#.
Texture2DArray<float> yTexture : register(t0);
Texture2DArray<float2> uvTexture : register(t1);

float4 PSMainNv12(VSOutput input) : SV_TARGET
{
    float y = yTexture.Sample(videoSampler, float3(input.uv, 0));
    float2 uv = uvTexture.Sample(videoSampler, float3(input.uv, 0)) - float2(0.5, 0.5);

    float r = y + 1.402 * uv.y;
    float g = y - 0.344136 * uv.x - 0.714136 * uv.y;
    float b = y + 1.772 * uv.x;
    return float4(r, g, b, 1.0);
}
";

  private ID3D11Device? _device;
  private ID3D11DeviceContext? _context;
  private IDXGISwapChain1? _swapChain;
  private ID3D11RenderTargetView? _renderTargetView;
  private ID3D11VertexShader? _vertexShader;
  private ID3D11PixelShader? _pixelShader;
  private ID3D11PixelShader? _nv12PixelShader;
  private ID3D11Texture2D? _frameTexture;
  private ID3D11ShaderResourceView? _frameSrv;
  // En chemin NV12 : une vue par plan sur la même ressource, un format différent.
  private ID3D11ShaderResourceView? _ySrv;
  private ID3D11ShaderResourceView? _uvSrv;
  private ID3D11SamplerState? _sampler;
  private int _frameTextureWidth;
  private int _frameTextureHeight;
  private int _backBufferWidth;
  private int _backBufferHeight;
  private FrameMode _currentMode = FrameMode.None;
  // Créé à la demande pour partager notre device avec le décodeur MF.
  private IMFDXGIDeviceManager? _deviceManager;

  public void Initialize(IntPtr hwnd, int width, int height)
  {
    // BgraSupport is required because the swap chain and the upload texture both use
    // B8G8R8A8_UNorm.
    D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, null, out _device).CheckError();

    _context = _device!.ImmediateContext;

    using (IDXGIDevice1 dxgiDevice = _device.QueryInterface<IDXGIDevice1>())
    {
      // A latency of one queued frame keeps the displayed video as close as possible to the frame
      // just received.
      dxgiDevice.MaximumFrameLatency = 1;
    }

    using IDXGIFactory2 factory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();

    // Zero-sized buffers are rejected, so a minimised or not-yet-laid-out window still gets a 1x1
    // swap chain.
    var desc = new SwapChainDescription1
    {
      Width = (uint) Math.Max(1, width),
      Height = (uint) Math.Max(1, height),
      Format = Format.B8G8R8A8_UNorm,
      BufferCount = 2,
      BufferUsage = Usage.RenderTargetOutput,
      SampleDescription = SampleDescription.Default,
      Scaling = Scaling.Stretch,
      SwapEffect = SwapEffect.FlipDiscard,
      AlphaMode = AlphaMode.Ignore
    };

    var fullscreenDesc = new SwapChainFullscreenDescription
    {
      Windowed = true
    };

    _swapChain = factory.CreateSwapChainForHwnd(_device, hwnd, desc, fullscreenDesc, null);
    // Alt+Enter is ignored so that DXGI never switches this window to exclusive fullscreen on its
    // own.
    factory.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAltEnter);

    _backBufferWidth = Math.Max(1, width);
    _backBufferHeight = Math.Max(1, height);

    CreateRenderTargetView();

    // All three entry points come from one source string; the NV12 pixel shader reuses VSMain's
    // output layout and sampler register s0.
    byte[] vsBlob = Compiler.Compile(ShaderSource, "VSMain", "stagelink-quad", "vs_4_0").Span.ToArray();
    byte[] psBlob = Compiler.Compile(ShaderSource, "PSMain", "stagelink-quad", "ps_4_0").Span.ToArray();
    byte[] psNv12Blob = Compiler.Compile(ShaderSource, "PSMainNv12", "stagelink-quad-nv12", "ps_4_0").Span.ToArray();

    _vertexShader = _device.CreateVertexShader(vsBlob);
    _pixelShader = _device.CreatePixelShader(psBlob);
    _nv12PixelShader = _device.CreatePixelShader(psNv12Blob);

    _sampler = _device.CreateSamplerState(SamplerDescription.LinearClamp);
  }

  /// <summary>
  /// Renvoie (le créant si besoin) le manager GPU partagé, pour câbler le décodeur MF.
  /// </summary>
  public IMFDXGIDeviceManager? GetOrCreateDeviceManager()
  {
    if (_device == null)
    {
      return null;
    }

    if (_deviceManager == null)
    {
      try
      {
        // If the Media Foundation manager cannot be created, null is returned and the caller has
        // to fall back to the BGRA path; the next call tries again.
        _deviceManager = MediaFactory.MFCreateDXGIDeviceManager();
        _deviceManager.ResetDevice(_device);
      }
      catch
      {
        _deviceManager = null;
      }
    }

    return _deviceManager;
  }

  private void CreateRenderTargetView()
  {
    using ID3D11Texture2D backBuffer = _swapChain!.GetBuffer<ID3D11Texture2D>(0);
    // Any earlier view on a back buffer is released before the new one is created, so that Resize
    // can run again.
    _renderTargetView?.Dispose();
    _renderTargetView = _device!.CreateRenderTargetView(backBuffer);
  }

  public void Resize(int width, int height)
  {
    // A zero or negative size, as from a minimised window, keeps the current buffers instead of
    // resizing to nothing.
    if (_swapChain == null || width <= 0 || height <= 0)
    {
      return;
    }

    if (width == _backBufferWidth && height == _backBufferHeight)
    {
      return;
    }

    // ResizeBuffers fails while any view on the old back buffers still exists, so the render
    // target view is released first.
    _renderTargetView?.Dispose();
    _renderTargetView = null;

    _swapChain.ResizeBuffers(2, (uint) width, (uint) height, Format.B8G8R8A8_UNorm);
    _backBufferWidth = width;
    _backBufferHeight = height;

    CreateRenderTargetView();
  }

  /// <summary>
  /// Chemin BGRA (NDI/capture écran) : téléverse des pixels déjà convertis sur CPU.
  /// </summary>
  public unsafe void UpdateFrame(IntPtr bgraData, int frameWidth, int frameHeight, int strideBytes)
  {
    if (_device == null || _context == null || frameWidth <= 0 || frameHeight <= 0)
    {
      return;
    }

    // The dynamic texture is only recreated when the frame size changes; otherwise it is reused
    // and overwritten through WriteDiscard.
    if (_frameTexture == null || frameWidth != _frameTextureWidth || frameHeight != _frameTextureHeight)
    {
      _frameSrv?.Dispose();
      _frameTexture?.Dispose();

      _frameTexture = _device.CreateTexture2D(
        Format.B8G8R8A8_UNorm,
        (uint) frameWidth,
        (uint) frameHeight,
        mipLevels: 1,
        bindFlags: BindFlags.ShaderResource,
        usage: ResourceUsage.Dynamic,
        cpuAccessFlags: CpuAccessFlags.Write);

      _frameSrv = _device.CreateShaderResourceView(_frameTexture);
      _frameTextureWidth = frameWidth;
      _frameTextureHeight = frameHeight;
    }

    MappedSubresource mapped = _context.Map(_frameTexture, 0, MapMode.WriteDiscard);
    try
    {
      // Only width*4 bytes per row are copied, because both strideBytes and the GPU RowPitch may
      // include padding beyond the visible pixels. For example, 1920 pixels are 7680 bytes even if
      // RowPitch is 7936.
      int srcRowBytes = frameWidth * 4;
      byte* src = (byte*) bgraData;
      byte* dst = (byte*) mapped.DataPointer;

      for (int row = 0; row < frameHeight; row++)
      {
        // The casts to long keep row*pitch from overflowing int on tall frames with a large pitch.
        Buffer.MemoryCopy(src + (long) row * strideBytes, dst + (long) row * mapped.RowPitch, srcRowBytes, srcRowBytes);
      }
    }
    finally
    {
      _context.Unmap(_frameTexture, 0);
    }

    _currentMode = FrameMode.Bgra;
  }

  /// <summary>
  /// Chemin accéléré GPU : la texture NV12 sortant du décodeur est consommée
  /// ici directement par le shader NV12 - aucun pixel ne passe par le CPU. Deux SRV
  /// (R8 pour Y, R8G8 pour UV) visent la tranche subresourceIndex de la même texture.
  /// </summary>
  public void UpdateFrameFromNv12Texture(ID3D11Texture2D texture, uint subresourceIndex, int frameWidth, int frameHeight)
  {
    if (_device == null)
    {
      return;
    }

    // The views from the previous frame are dropped on every call, because the decoder may hand
    // over a different texture or array slice each time.
    _ySrv?.Dispose();
    _uvSrv?.Dispose();

    // The decoder output is a texture array, so each view targets exactly the one slice holding
    // this frame. The R8 view reads the luma plane and the R8G8 view reads the chroma plane of
    // that same slice.
    var ySrvDesc = new ShaderResourceViewDescription(
      ShaderResourceViewDimension.Texture2DArray,
      Format.R8_UNorm,
      mostDetailedMip: 0,
      mipLevels: 1,
      firstArraySlice: subresourceIndex,
      arraySize: 1);
    var uvSrvDesc = new ShaderResourceViewDescription(
      ShaderResourceViewDimension.Texture2DArray,
      Format.R8G8_UNorm,
      mostDetailedMip: 0,
      mipLevels: 1,
      firstArraySlice: subresourceIndex,
      arraySize: 1);

    _ySrv = _device.CreateShaderResourceView(texture, ySrvDesc);
    _uvSrv = _device.CreateShaderResourceView(texture, uvSrvDesc);

    // In this mode no texture is allocated; the recorded size is cleared, so the next BGRA frame
    // will always recreate _frameTexture.
    _frameTextureWidth = 0;
    _frameTextureHeight = 0;
    _currentMode = FrameMode.Nv12;
  }

  public void Render(int hostWidth, int hostHeight, int viewportX, int viewportY, int viewportWidth, int viewportHeight)
  {
    if (_device == null || _context == null || _swapChain == null)
    {
      return;
    }

    // The swap chain follows the host size on every frame; Resize returns early when nothing has
    // changed.
    Resize(hostWidth, hostHeight);

    if (_renderTargetView == null)
    {
      return;
    }

    _context.ClearRenderTargetView(_renderTargetView, new Color4(0.0f, 0.0f, 0.0f, 1.0f));
    _context.OMSetRenderTargets(_renderTargetView);

    // With an empty viewport the target is only cleared to black and then presented, so the
    // previous frame does not stay on screen.
    if (viewportWidth > 0 && viewportHeight > 0)
    {
      _context.RSSetViewport(new Viewport(viewportX, viewportY, viewportWidth, viewportHeight));
      _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
      _context.VSSetShader(_vertexShader);
      _context.PSSetSampler(0, _sampler);

      if (_currentMode == FrameMode.Nv12 && _ySrv != null && _uvSrv != null)
      {
        _context.PSSetShader(_nv12PixelShader);
        _context.PSSetShaderResource(0, _ySrv);
        _context.PSSetShaderResource(1, _uvSrv);
        // Three vertices with no vertex buffer are enough: VSMain derives one oversized triangle
        // from SV_VertexID that covers the whole viewport.
        _context.Draw(3, 0);
      }
      else if (_currentMode == FrameMode.Bgra && _frameSrv != null)
      {
        _context.PSSetShader(_pixelShader);
        _context.PSSetShaderResource(0, _frameSrv);
        _context.Draw(3, 0);
      }
    }

    // A sync interval of 0 presents without waiting for vblank.
    _swapChain.Present(0, PresentFlags.None);
  }

  public void Dispose()
  {
    _ySrv?.Dispose();
    _uvSrv?.Dispose();
    _frameSrv?.Dispose();
    _frameTexture?.Dispose();
    _sampler?.Dispose();
    _nv12PixelShader?.Dispose();
    _pixelShader?.Dispose();
    _vertexShader?.Dispose();
    _renderTargetView?.Dispose();
    _swapChain?.Dispose();
    // The device manager holds a reference to _device, so it is released before the context and
    // the device.
    _deviceManager?.Dispose();
    _context?.Dispose();
    _device?.Dispose();
  }
}
