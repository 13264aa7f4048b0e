namespace StageLink.Integration.Tests;

/// <summary>H7 / C6 between the two main windows: files and a folder dropped on the Control's
/// preview go through its FileTransferClient to the Host's FileTransferServer, into one batch
/// folder, and the Host pastes them where they were dropped (clipboard file list, click, Ctrl+V).
/// A real X drag cannot be made here: the test calls the preview's DragDrop handler with the drop.</summary>
public sealed class FileTransferTests
{
    [Fact]
    public void FilesAndAFolderDroppedOnThePreviewArePastedOnTheHost()
    {
        var source = Path.Combine(Sandbox.Root, "dropped-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(source, "Photos", "sub"));
        File.WriteAllText(Path.Combine(source, "un.txt"), "un");
        File.WriteAllText(Path.Combine(source, "Photos", "a.txt"), "A");
        File.WriteAllText(Path.Combine(source, "Photos", "sub", "b.txt"), "B");
        using var programs = new Programs();
        programs.ConnectAndWatch();
        File.Delete(Sandbox.InputLog);

        programs.Desk.Run(() =>
        {
            var at = programs.Preview.PointToScreen(programs.PreviewCentre);
            var drop = new DataObject(DataFormats.FileDrop, new[] { Path.Combine(source, "un.txt"), Path.Combine(source, "Photos") });
            programs.Control.Call("OnFileDropped", new DragEventArgs(drop, 0, at.X, at.Y, DragDropEffects.Copy, DragDropEffects.Copy));
        });

        // A click where the files were dropped, then the Host's own Ctrl+V once the batch is in.
        Sandbox.Eventually(() => Programs.InputWithoutMoves().Length >= 6, "the drop's click and the paste");
        var lines = Programs.InputWithoutMoves();
        Assert.Equal(
            ["mouse flags=0x8003", "mouse flags=0x8005", "key vk=0x11 scan=0x0000 flags=0x0", "key vk=0x56 scan=0x0000 flags=0x0", "key vk=0x56 scan=0x0000 flags=0x2", "key vk=0x11 scan=0x0000 flags=0x2"],
            lines.Select(l => l.Split(new[] { " dx=" }, StringSplitOptions.None)[0]));
        Programs.AtScreenCentre(lines[0]);
        var pasted = programs.Desk.Run(() => Clipboard.GetFileDropList().Cast<string>().ToArray());
        Assert.Equal(["un.txt", "Photos"], pasted.Select(Path.GetFileName));
        Assert.Single(pasted.Select(Path.GetDirectoryName).Distinct());
        Assert.Equal("un", File.ReadAllText(pasted[0]));
        Assert.Equal("B", File.ReadAllText(Path.Combine(pasted[1], "sub", "b.txt")));
    }
}
