namespace StageLink.Integration.Tests;

/// <summary>H5 / C5 between the two main windows: the pointer, wheel, keys and typed text on the
/// Control's preview go through its ControlClient to the Host's ControlServer, whose InputInjector
/// drives the user32 stand-in (its log); the Host's cursor shape comes back to the preview.</summary>
public sealed class InputTests
{
    [Fact]
    public void WhatIsDoneOnThePreviewIsInjectedOnTheHostAtTheSamePlace()
    {
        using var programs = new Programs();
        var desk = programs.Desk;
        var preview = programs.Preview;
        desk.Run(() => preview.Cursor = Cursors.Hand);
        programs.ConnectAndWatch();
        // The Host's arrow replaces what the preview showed.
        Sandbox.Eventually(() => desk.Run(() => preview.Cursor) == Cursors.Default, "the Host's cursor shape");

        File.Delete(Sandbox.InputLog);
        var centre = programs.PreviewCentre;
        desk.Run(() =>
        {
            preview.Call("OnClick", EventArgs.Empty);
            preview.Call("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, centre.X, centre.Y, 0));
            preview.Call("OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, centre.X, centre.Y, 0));
            preview.Call("OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, centre.X, centre.Y, 0));
            preview.Call("OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, centre.X, centre.Y, -120));
            programs.Control.Call("OnKeyDown", new KeyEventArgs(Keys.F5));
            programs.Control.Call("OnKeyUp", new KeyEventArgs(Keys.F5));
            programs.Control.Call("OnKeyDown", new KeyEventArgs(Keys.E));
            programs.Control.Call("OnKeyPress", new KeyPressEventArgs('é'));
            programs.Control.Call("OnKeyUp", new KeyEventArgs(Keys.E));
        });

        string[] expected =
        [
            "mouse flags=0x8009", "mouse flags=0x8011", "mouse flags=0x0800 dx=0 dy=0 data=-120",
            "key vk=0x74 scan=0x0000 flags=0x0", "key vk=0x74 scan=0x0000 flags=0x2",
            "key vk=0x00 scan=0x00e9 flags=0x4", "key vk=0x00 scan=0x00e9 flags=0x6",
        ];
        Sandbox.Eventually(() => Programs.InputWithoutMoves().Length >= expected.Length, "the injected events");
        var lines = Programs.InputWithoutMoves();
        Assert.Equal(expected.Length, lines.Length);
        Assert.All(expected.Zip(lines, (e, line) => (e, line)), pair => Assert.StartsWith(pair.e, pair.line));
        // The pointer moved to the middle of the Host's screen, and the right click happened there.
        Programs.AtScreenCentre(lines[0]);
        Assert.Contains("mouse flags=0x8001" + lines[0].Substring(lines[0].IndexOf(" dx=")), Sandbox.InputLines());
    }
}
