/*
 * Encodes captured frames into payloads of OutputType; EncodeFrame may return null.
 */
using StageLink.Common.Protocol;
using StageLink.Server.Capture;

namespace StageLink.Server.Encoding;

public interface IFrameEncoder : IDisposable
{
    MessageType OutputType { get; }
    byte[]? EncodeFrame(CapturedFrame frame);
}
