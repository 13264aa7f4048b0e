/*
 * Keeps a per-machine trial record (start time, fingerprint, session count) in a tamper-evident
 * file. LoadOrStart keeps a stored record only when its fingerprint matches the current one, and
 * otherwise creates and saves a new one. RecordSession adds one session and rewrites the file.
 */
using StageLink.Common.Platform;

namespace StageLink.Server.Security;

internal sealed class DemoState
{
    private static readonly string FilePath = Common.Platform.AppDataPaths.MigrateLegacyRootFile("demo-state.dat", AppDataPaths.DataDirectory);

    public DateTime TrialStartUtc { get; init; }
    public required string MachineFingerprint { get; init; }
    public int SessionsUsed { get; set; }

    public static DemoState LoadOrStart(string currentMachineFingerprint)
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var s = TamperEvidentStorage.TryUnwrap<DemoState>(File.ReadAllText(FilePath));
                if (s is not null && s.MachineFingerprint == currentMachineFingerprint) return s;
            }
        }
        catch { }
        // Reached on a missing file, a failed unwrap, a fingerprint mismatch or any read
        // exception.
        var fresh = new DemoState { TrialStartUtc = DateTime.UtcNow, MachineFingerprint = currentMachineFingerprint };
        fresh.Save();
        return fresh;
    }

    public void RecordSession()
    {
        SessionsUsed++;
        Save();
    }

    private void Save()
    {
        try
        {
            // Creates the data directory before the first write; any write error is swallowed.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, TamperEvidentStorage.Wrap(this));
        }
        catch { }
    }
}
