/*
 * Shared discovery constants plus the response format: BuildResponse joins the response magic,
 * machine name and video port with '|', and TryParseResponse splits that text back apart.
 */
namespace StageLink.Common.Discovery;

public static class DiscoveryProtocol
{
    public const int Port = 8767;
    public const string RequestMagic = "STAGELINK_DISCOVER_V1";
    public const string ResponseMagic = "STAGELINK_SERVER_V1";

    public static string BuildResponse(string machineName, int videoPort)
        => $"{ResponseMagic}|{machineName}|{videoPort}";

    public static bool TryParseResponse(string text, out string machineName, out int videoPort)
    {
        machineName = "";
        videoPort = 0;
        var parts = text.Split('|');
        // Exactly three parts are required, so a machine name containing '|' fails to parse; on
        // failure the outputs stay empty and zero.
        if (parts.Length == 3 && parts[0] == ResponseMagic && int.TryParse(parts[2], out videoPort))
        {
            machineName = parts[1];
            return true;
        }
        return false;
    }
}
