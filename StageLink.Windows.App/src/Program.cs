using System.Diagnostics;
using StageLink.Common.Launch;
using StageLink.Common.Localization;

namespace StageLink.Windows.App;

/// <summary>
/// The launcher: reads --role (or asks for the role) and starts the Control or the Host program
/// that sits beside it, handing on its own path and the language override.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var language = Environment.GetEnvironmentVariable(LaunchEnvironment.LanguagePreferenceVariable);
        Loc.Initialize(language);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var parsed = LaunchOptionsParser.Parse(args);
        if (parsed.IsHelp)
        {
            ShowHelp();
            return 0;
        }
        if (!parsed.IsSuccess)
        {
            StageLinkDialog.Show(parsed.ErrorMessage!, null, StageLinkDialogKind.Error);
            // 2: bad arguments, as the programs return it.
            return 2;
        }

        switch (Decide(parsed.Options!.Role))
        {
            case RoleLaunchAction.LaunchControl:
                Process.Start(ChildStartInfo(AppRole.Control, language));
                break;
            case RoleLaunchAction.LaunchHost:
                Process.Start(ChildStartInfo(AppRole.Host, language));
                break;
        }
        return 0;
    }

    /// <summary>The role from the command line, else the chooser's pick (Cancelled when it is closed).</summary>
    internal static RoleLaunchAction Decide(AppRole? role)
    {
        var action = RoleLaunchDecision.FromRole(role);
        return action == RoleLaunchAction.ShowChooser
            ? RoleLaunchDecision.FromChooserResult(RoleChooserForm.Choose())
            : action;
    }

    /// <summary>
    /// The child program beside the launcher, with --role and LaunchEnvironment's variables. The
    /// launcher's path is its own assembly's: under Mono the process path names the mono binary.
    /// Mono runs a managed .exe itself when it is started by path.
    /// </summary>
    internal static ProcessStartInfo ChildStartInfo(AppRole role, string? language)
    {
        var launcherPath = typeof(Program).Assembly.Location;
        var (exeName, roleValue) = role == AppRole.Control
            ? ("StageLink.Client.exe", "control")
            : ("StageLink.Server.exe", "host");
        var startInfo = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(launcherPath)!, exeName), "--role " + roleValue)
        {
            UseShellExecute = false,
        };
        startInfo.EnvironmentVariables[LaunchEnvironment.LauncherExePathVariable] = launcherPath;
        if (!string.IsNullOrEmpty(language))
        {
            startInfo.EnvironmentVariables[LaunchEnvironment.LanguagePreferenceVariable] = language;
        }
        return startInfo;
    }

    private static void ShowHelp()
    {
        StageLinkDialog.ShowHelp(
            Loc.T("launcher.help.title"),
            ("StageLink --role <role>", Loc.T("launcher.help.open")),
            ("StageLink --help", Loc.T("launcher.help.help")),
            Loc.T("launcher.help.note"),
            ("control", "controller", Loc.T("launcher.help.control")),
            ("host", "allow-control", Loc.T("launcher.help.host")),
            new[] { Loc.T("launcher.help.code0"), Loc.T("launcher.help.code2"), Loc.T("launcher.help.code3") });
    }
}
