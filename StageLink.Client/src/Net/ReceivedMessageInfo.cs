using StageLink.Common.Protocol;

namespace StageLink.Client.Net;

/// <summary>
/// One framed message read from a channel, with its sequence number and the time it arrived.
/// </summary>
public sealed record ReceivedMessageInfo(MessageType Type, uint Sequence, byte[] Payload, DateTime ReceivedAtUtc);
