/*
 * Starts the server app. It loads settings, chooses the UI language, parses the command line, and
 * stops early for help, a parse error (exit code 2) or a request for the control role (exit code
 * 3). It then gives way to a running process with the same name, lowers its own priority,
 * configures WinForms and shows an animated splash. While the splash is up it runs the firewall
 * rule check and builds the main form. The splash closes just before the main form's message loop
 * starts, and the settings loaded at the start are handed to ServerForm.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using StageLink.Common;
using StageLink.Common.Launch;
using StageLink.Common.Localization;

namespace StageLink.Server;

internal static class Program
{
    /// <summary>
    /// Win32 SW_RESTORE command for ShowWindow, used to un-minimize the other instance's window.
    /// </summary>
    private const int SwRestore = 9;

    // Height of the splash label.
    private const int SplashLabelHeight = 60;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    private static void ShowCliMessage(string message)
        => MessageBox.Show(message, Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);

    [STAThread]
    private static void Main(string[] args)
    {
        var settings = ServerSettings.Load();
        var language = Environment.GetEnvironmentVariable("STAGELINK_LANGUAGE_OVERRIDE");
        // A set, non-empty environment variable takes precedence over the saved language. Loc is
        // initialized before parsing so help and error messages come out localized.
        Loc.Initialize(string.IsNullOrEmpty(language) ? settings.Language : language);

        var parsed = LaunchOptionsParser.Parse(args);
        if (parsed.IsHelp)
        {
            ShowCliMessage(Loc.T("cli.help"));
            return;
        }
        if (!parsed.IsSuccess)
        {
            ShowCliMessage(parsed.ErrorMessage!);
            // Environment.Exit ends the process, so the code below runs only after a successful
            // parse.
            Environment.Exit(2);
        }
        if (parsed.Options!.Role == AppRole.Control)
        {
            // Safety net: the control role is not available in this app.
            ShowCliMessage(Loc.T("cli.controlUnavailable"));
            Environment.Exit(3);
        }

        Diagnostics.StartupLog.Mark("Main: debut");
        Diagnostics.StartupLog.Mark("Main: dossier de donnees = " + AppDataPaths.DataDirectory);

        // Must run before any window is created here, so a second launch only brings the first one
        // forward.
        if (TryFocusExistingInstance())
        {
            Diagnostics.StartupLog.Mark("Main: autre instance trouvee et mise au premier plan, fin (cette instance-ci s'arrete ici)");
            return;
        }
        Diagnostics.StartupLog.Mark("Main: aucune autre instance, on continue");

        // Below-normal priority so the server yields CPU to other processes.
        try
        {
            // Failing to change the priority is ignored; startup continues at the default
            // priority.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
        }
        catch
        {
            // non critique
        }

        Diagnostics.StartupLog.Mark("Main: priorite process ajustee");
        Diagnostics.StartupLog.Mark("Main: parametres + langue charges");

        // WinForms requires these calls before the first window is created, and the splash below
        // is that first window.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        Diagnostics.StartupLog.Mark("Main: Application.SetHighDpiMode/EnableVisualStyles fait");

        using var splash = CreateSplash(out var splashLogo);
        splash.Show();
        // No message loop is running yet, so Refresh and DoEvents force the splash to paint before
        // the blocking startup work.
        splash.Refresh();
        Application.DoEvents();
        SplashAnimation.PlayPopIn(splash, splashLogo, SplashLabelHeight);
        Diagnostics.StartupLog.Mark("Main: splash \"Demarrage en cours\" affiche");

        // One-time setup of the firewall rule.
        FirewallSetup.EnsureRuleOnce("StageLink Server");

        Diagnostics.StartupLog.Mark("Main: verification pare-feu terminee");

        var form = new ServerForm(settings);
        Diagnostics.StartupLog.Mark("Main: ServerForm construit");

        // The splash closes only once ServerForm is built, so a window stays visible through all
        // of startup.
        splash.Close();
        Application.Run(form);
    }

    /// <summary>
    /// The label is docked at the bottom with SplashLabelHeight. AddLogo places the logo in the
    /// remaining area and returns it through the out parameter, so Main can animate it.
    /// </summary>
    private static Form CreateSplash(out PictureBox logo)
    {
        var label = new Label
        {
            Text = Loc.T("startup.pleaseWait"),
            Dock = DockStyle.Bottom,
            Height = SplashLabelHeight,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Padding = new Padding(16, 0, 16, 8),
            Font = new System.Drawing.Font("Segoe UI", 11f),
        };
        var form = new Form
        {
            Text = "StageLink",
            ClientSize = new System.Drawing.Size(420, 200),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            ControlBox = false,
            MinimizeBox = false,
            MaximizeBox = false,
            TopMost = true,
            ShowInTaskbar = true,
        };
        form.Controls.Add(label);
        Theme.ApplyDark(form);
        logo = SplashAnimation.AddLogo(form, SplashLabelHeight);
        return form;
    }

    /// <summary>
    /// Returns true if another instance of this app was found (and we brought it forward),
    /// so this new process should just exit.
    /// </summary>
    private static bool TryFocusExistingInstance()
    {
        try
        {
            var current = Process.GetCurrentProcess();
            // Matches by process name and skips this process's own Id; if several match, the first
            // one found is used.
            var other = Process.GetProcessesByName(current.ProcessName)
                .FirstOrDefault(p => p.Id != current.Id);
            if (other is null)
            {
                return false;
            }

            // With no main window handle the other process cannot be focused, so the user gets an
            // "already running" message. Either way true is returned and this launch ends.
            if (other.MainWindowHandle != IntPtr.Zero)
            {
                // A minimized window is restored first, because SetForegroundWindow alone leaves
                // it minimized.
                if (IsIconic(other.MainWindowHandle))
                {
                    ShowWindow(other.MainWindowHandle, SwRestore);
                }
                SetForegroundWindow(other.MainWindowHandle);
            }
            else
            {
                MessageBox.Show(Loc.T("msg.alreadyRunning"), Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return true;
        }
        catch
        {
            // Any error during the lookup lets this instance start normally.
            return false;
        }
    }
}
