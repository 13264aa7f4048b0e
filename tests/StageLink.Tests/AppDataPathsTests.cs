using StageLink.Common.Platform;

namespace StageLink.Tests;

/// <summary>
/// The data folder move from StageLink to Maestro/StageLink. Mono reads XDG_DATA_HOME on every
/// LocalApplicationData lookup (HOME is cached at start-up), so each test points it at its own temp
/// folder, and refuses to run unless the lookup really lands there: the user's folder is never touched.
/// </summary>
public sealed class AppDataPathsTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sl-data-" + Guid.NewGuid().ToString("N"));
    private readonly string? _savedXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AppDataPathsTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        Assert.Equal(_root, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _savedXdg);
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Theory]
    [InlineData(false, false)] // none: the new folder is created
    [InlineData(true, false)]  // old: migrated with its sub-folders
    [InlineData(true, true)]   // new wins: the old one is not copied in
    public void GetDataDirectoryPrefersNewThenMigratesOld(bool hasOld, bool hasNew)
    {
        var newDir = Path.Combine(_root, "Maestro", "StageLink", "Server");
        if (hasOld) Write(Path.Combine(_root, "StageLink", "Server", "logs", "a.txt"), "old");
        if (hasNew) Directory.CreateDirectory(newDir);

        Assert.Equal(newDir, AppDataPaths.GetDataDirectory("Server"));
        Assert.True(Directory.Exists(newDir));
        Assert.Equal(hasOld && !hasNew, File.Exists(Path.Combine(newDir, "logs", "a.txt")));
        Assert.Single(Directory.GetDirectories(Path.Combine(_root, "Maestro", "StageLink"))); // no temp folder left
    }

    [Theory]
    [InlineData(false, false, null)]
    [InlineData(true, false, "old")]
    [InlineData(true, true, "new")]
    public void MigrateLegacyRootFilePrefersNewThenCopiesOld(bool hasOld, bool hasNew, string? expectedText)
    {
        var target = Path.Combine(_root, "Maestro", "StageLink", "Server");
        var newPath = Path.Combine(target, "demo-state.dat");
        if (hasOld) Write(Path.Combine(_root, "StageLink", "demo-state.dat"), "old");
        if (hasNew) Write(newPath, "new");

        Assert.Equal(newPath, AppDataPaths.MigrateLegacyRootFile("demo-state.dat", target));
        Assert.Equal(expectedText, File.Exists(newPath) ? File.ReadAllText(newPath) : null);
        Assert.Equal(hasOld || hasNew ? 1 : 0, Directory.Exists(target) ? Directory.GetFiles(target).Length : 0);
    }
}
