/*
 * Names the states a client connection reports, including three ways it ends.
 */
namespace StageLink.Client.Net;

public enum ConnectionStatusKind
{
    UserDisconnected,
    Connecting,
    Connected,
    ConnectionLost,
    ClosedByServer,
}
