/*
 * Resolves the device name from the saved setting and the machine name, and saves a new name only
 * when DeviceNamePolicy.Normalize returns non-null.
 */
using System;
using StageLink.Common.Identity;

namespace StageLink.Server;

internal static class ServerDeviceName
{
    public static string Current(ServerSettings settings)
        => DeviceNamePolicy.Resolve(settings.DeviceName, Environment.MachineName);

    public static void Set(ServerSettings settings, string? name)
    {
        var normalized = DeviceNamePolicy.Normalize(name);
        if (normalized is null)
        {
            return;
        }

        settings.DeviceName = normalized;
        settings.Save();
    }
}
