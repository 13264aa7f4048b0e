using System.Drawing;
using System.Drawing.Imaging;
using Vortice.Direct3D11;

namespace StageLink.Client.Decoding;

/// <summary>
/// Un frame de vídeo ya decodificado, listo para pintar.
///
/// El camino rápido (GPU) deja el frame en <see cref="GpuTexture"/>, sin haber bajado NADA
/// a la CPU. <see cref="CpuBitmap"/> queda en null y el consumidor pinta con D3D11.
///
/// El camino CPU deja el frame en <see cref="CpuBitmap"/> y <see cref="GpuTexture"/> en
/// null; se pinta por GDI+.
/// </summary>
public sealed class DecodedFrame : IDisposable
{
    /// <summary>
    /// Frame size in pixels, valid for either path.
    /// </summary>
    public required int Width { get; init; }
    public required int Height { get; init; }

    /// Píxeles en RAM (camino GDI+). Null si el frame vive en GPU.
    public Bitmap? CpuBitmap { get; init; }

    /// Textura en VRAM (camino rápido). Null si el frame vive en RAM.
    ///
    /// Es PROPIEDAD de quien la recibe: hay que llamar a Dispose cuando ya no se use.
    public ID3D11Texture2D? GpuTexture { get; init; }

    /// Subrecurso dentro de la textura donde está el frame.
    public uint GpuSubresourceIndex { get; init; }

    /// <summary>
    /// Disposes whichever backing exists; the receiver owns the frame, so disposing twice or after
    /// handing it on is the caller's concern.
    /// </summary>
    public void Dispose()
    {
        CpuBitmap?.Dispose();
        GpuTexture?.Dispose();
    }
}
