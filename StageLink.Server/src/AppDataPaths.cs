/*
 * Holds the server's data directory, computed once by the shared platform helper.
 */
using StageLink.Common.Platform;

namespace StageLink.Server;

static class AppDataPaths
{
    public static string DataDirectory { get; } = Common.Platform.AppDataPaths.GetDataDirectory("Server");
}
