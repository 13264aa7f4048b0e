using System.Drawing.Imaging;
using StageLink.Common.Protocol;
using StageLink.Server.Capture;

namespace StageLink.Server.Encoding;

/// <summary>Encodeur de secours : chaque image en JPEG (System.Drawing, qualite 75).</summary>
public sealed class JpegFrameEncoder : IFrameEncoder
{
    private static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
    private readonly EncoderParameters _parameters = new(1) { Param = { [0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 75L) } };

    public MessageType OutputType => MessageType.VideoFrameJpeg;

    public byte[]? EncodeFrame(CapturedFrame frame)
    {
        using var output = new MemoryStream();
        frame.Bitmap.Save(output, JpegCodec, _parameters);
        // Each frame is encoded on its own and the result is never null, so this encoder holds no
        // frames back.
        return output.ToArray();
    }

    /// <summary>
    /// The codec info is shared statically; only the parameters belong to this instance.
    /// </summary>
    public void Dispose() => _parameters.Dispose();
}
