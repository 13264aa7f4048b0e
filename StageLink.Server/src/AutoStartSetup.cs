/*
 * Adds, removes or checks a per-user Windows Run registry value that launches the server at logon.
 * Enable prefers a launcher executable named by an environment variable, passing a host role
 * argument. Otherwise it uses the entry assembly's path. Every registry error is swallowed.
 */
using System;
using System.IO;
using Microsoft.Win32;
using StageLink.Common.Platform;

namespace StageLink.Server;

static class AutoStartSetup
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "StageLinkServer";

    public static void Enable()
    {
        try
        {
            var (exePath, args) = ResolveLaunchCommand();
            // If no path can be resolved, nothing is written.
            if (exePath == null)
                return;
            // The path is quoted, so a path with spaces stays a single token. The arguments follow
            // unquoted.
            string command = args != null ? $"\"{exePath}\" {args}" : $"\"{exePath}\"";
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            key?.SetValue(ValueName, command);
        }
        catch { }
    }

    private static (string? exePath, string? args) ResolveLaunchCommand()
    {
        var launcherPath = Environment.GetEnvironmentVariable("STAGELINK_LAUNCHER_EXE_PATH");
        if (!string.IsNullOrEmpty(launcherPath) && File.Exists(launcherPath))
            return (launcherPath, "--role host");

        // Location may be null when there is no entry assembly, which makes Enable a no-op.
        return (System.Reflection.Assembly.GetEntryAssembly()?.Location, null);
    }

    public static void Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch { }
    }

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            return key?.GetValue(ValueName) != null;
        }
        catch
        {
            // Any registry failure reads as disabled.
            return false;
        }
    }
}
