using StageLink.Common.Launch;
using StageLink.Common.Localization;
using StageLink.Common.Platform;

namespace StageLink.Client;

internal static class Program
{
    private static void ShowCliMessage(string message)
        => MessageBox.Show(message, Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);

    [STAThread]
    private static void Main(string[] args)
    {
        Diagnostics.StartupLog.Mark("Main: debut");
        var settings = ClientSettings.Load();
        // The environment variable (set by the launcher) wins over the saved language when not empty.
        var language = Environment.GetEnvironmentVariable(LaunchEnvironment.LanguagePreferenceVariable);
        Loc.Initialize(string.IsNullOrEmpty(language) ? settings.Language : language);

        var parsed = LaunchOptionsParser.Parse(args);
        if (parsed.IsHelp)
        {
            ShowCliMessage(Loc.T("cli.clientHelp"));
            return;
        }
        if (!parsed.IsSuccess)
        {
            // Exit code 2 means bad arguments.
            ShowCliMessage(parsed.ErrorMessage!);
            Environment.Exit(2);
        }
        if (parsed.Options!.Role == AppRole.Host)
        {
            // The host role belongs to the server program; exit code 3 tells a caller it was refused.
            ShowCliMessage(Loc.T("cli.hostUnavailable"));
            Environment.Exit(3);
        }

        // One-time set-ups: Wi-Fi power saving off, and the firewall rule that lets the server
        // reach FilePullListener.
        WifiPowerOptimizer.EnsureAppliedOnce();
        FirewallSetup.EnsureRuleOnce("StageLink Client", AppDataPaths.DataDirectory);
        Diagnostics.StartupLog.Mark("Main: pare-feu et Wi-Fi verifies");

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new ClientForm(settings));
    }
}
