/*
 * Runs the launcher's entry points (Main, the message dialog, Decide and ChildStartInfo) on the
 * test thread and checks what each returns and whether its window appeared. WhileWindowOpen starts
 * a Windows Forms timer, then makes the blocking call. Each tick looks for a visible form of the
 * wanted type, acts on it once and records that it was shown. Closing or clicking the window lets
 * the call return its result. Timer ticks only arrive while that call pumps messages on this
 * thread, so a call that never shows a window just returns with the flag still false.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using StageLink.Common.Launch;
using StageLink.Common.Localization;
using StageLink.Windows.App;
using Xunit;

namespace StageLink.Launcher.Tests;

/// <summary>
/// The launcher as its Main runs it. The windows it opens are real; a timer on the test thread
/// acts on the first one that shows (or closes it, so that a wrong window cannot hang the run).
/// </summary>
public class LauncherTests
{
    [Theory]
    [InlineData("--help", 0)]
    [InlineData("--bogus", 2)]
    public void HelpAndBadArgumentsShowTheirDialogThenExitWithTheirCode(string argument, int expectedCode)
    {
        // Main is private and static, so it is found by reflection. The string[] is wrapped in an
        // object[] so that Invoke passes it as Main's single parameter.
        var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;

        // "--help" is expected to return 0 and "--bogus" 2, and each shows a StageLinkDialog
        // first. Closing that dialog is what lets Main go on to return its code.
        var (code, shown) = WhileWindowOpen<StageLinkDialog, int>(
            dialog => dialog.Close(),
            () => (int)main.Invoke(null, new object[] { new[] { argument } })!);

        Assert.True(shown);
        Assert.Equal(expectedCode, code);
    }

    [Fact]
    public void DetailsFillTheSpaceBetweenTheMessageAndTheButtonRow()
    {
        // Starts empty, so a dialog that never shows leaves zero bounds and the count check below
        // fails.
        Rectangle[] panels = [];
        var (_, shown) = WhileWindowOpen<StageLinkDialog, int>(
            dialog =>
            {
                // The details pane first, then the message and the button row around it.
                var root = dialog.Controls.OfType<Panel>().Single(p => p.Dock == DockStyle.Fill);
                // The sort key is a bool and false sorts first, so the Fill-docked details pane
                // becomes panels[0] and the other two follow it.
                panels = root.Controls.OfType<Panel>().OrderBy(p => p.Dock != DockStyle.Fill).Select(p => p.Bounds).ToArray();
                dialog.Close();
            },
            () =>
            {
                // The dialog's own result is ignored; returning 0 only fits the Func<T> that
                // WhileWindowOpen expects.
                StageLinkDialog.Show("message", "details", StageLinkDialogKind.Error);
                return 0;
            });

        Assert.True(shown);
        Assert.Equal(3, panels.Length);
        // Neither the message panel nor the button row may overlap the details pane.
        Assert.All(panels.Skip(1), other => Assert.False(other.IntersectsWith(panels[0])));
    }

    [Fact]
    public void AGivenRoleIsStartedWithoutTheChooser()
    {
        // With a role already given, no visible RoleChooserForm may appear, and the action maps
        // Host to LaunchHost.
        var (action, shown) = WhileWindowOpen<RoleChooserForm, RoleLaunchAction>(
            chooser => chooser.Close(),
            () => Program.Decide(AppRole.Host));

        Assert.False(shown);
        Assert.Equal(RoleLaunchAction.LaunchHost, action);
    }

    [Theory]
    [InlineData("launcher.chooser.control.title", RoleLaunchAction.LaunchControl)]
    [InlineData("launcher.chooser.host.title", RoleLaunchAction.LaunchHost)]
    [InlineData(null, RoleLaunchAction.Cancelled)]
    public void WithoutARoleTheChooserDecides(string? cardTitleKey, RoleLaunchAction expected)
    {
        // With no role, Decide shows the chooser. A null key closes it, which is expected to give
        // Cancelled.
        var (action, shown) = WhileWindowOpen<RoleChooserForm, RoleLaunchAction>(
            chooser =>
            {
                if (cardTitleKey is null)
                {
                    chooser.Close();
                }
                else
                {
                    // Cards are found by their localized title. Single throws if no button, or
                    // more than one, carries that text.
                    chooser.Controls.OfType<Button>().Single(card => card.Text == Loc.T(cardTitleKey)).PerformClick();
                }
            },
            () => Program.Decide(null));

        Assert.True(shown);
        Assert.Equal(expected, action);
    }

    [Theory]
    [InlineData(AppRole.Control, "StageLink.Client.exe", "--role control")]
    [InlineData(AppRole.Host, "StageLink.Server.exe", "--role host")]
    public void TheChildIsTheSiblingProgramWithItsRoleAndTheLauncherEnvironment(AppRole role, string exeName, string arguments)
    {
        var launcherPath = typeof(Program).Assembly.Location;

        // Built with language "en", which must reach the child through its environment.
        var child = Program.ChildStartInfo(role, "en");

        // The child executable is looked up in the launcher's own folder, beside StageLink.exe.
        Assert.Equal("StageLink.exe", Path.GetFileName(launcherPath));
        Assert.Equal(Path.Combine(Path.GetDirectoryName(launcherPath)!, exeName), child.FileName);
        Assert.Equal(arguments, child.Arguments);
        Assert.False(child.UseShellExecute);
        // The child gets the launcher's path and the language preference through these two
        // variables.
        Assert.Equal(launcherPath, child.EnvironmentVariables[LaunchEnvironment.LauncherExePathVariable]);
        Assert.Equal("en", child.EnvironmentVariables[LaunchEnvironment.LanguagePreferenceVariable]);
    }

    private static (T Result, bool Shown) WhileWindowOpen<TForm, T>(Action<TForm> act, Func<T> run) where TForm : Form
    {
        var shown = false;
        // Ticks every 300 ms. The using disposes the timer when the method returns, even if run
        // throws.
        using var timer = new System.Windows.Forms.Timer { Interval = 300 };
        timer.Tick += (_, _) =>
        {
            // The Visible filter skips forms that have been created but not yet shown.
            var window = Application.OpenForms.OfType<TForm>().FirstOrDefault(f => f.Visible);
            if (window is null)
            {
                return;
            }
            // The timer is stopped before act runs, so act runs once only, even if it pumps
            // messages and so lets another tick through.
            timer.Stop();
            shown = true;
            act(window);
        };
        timer.Start();
        // run executes on this same thread, so every tick above fires from inside it.
        var result = run();
        return (result, shown);
    }
}
