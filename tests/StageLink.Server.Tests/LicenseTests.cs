using StageLink.Server.Security;

namespace StageLink.Server.Tests;

/// <summary>H9: with no licence (none can verify here) the Host runs as a trial: its modes, the
/// session cap, the tamper-evident trial state and the licence file check. The licence server is
/// never called.</summary>
public sealed class LicenseTests : IDisposable
{
    private readonly string _demoFile = Path.Combine(Sandbox.DataDirectory, "demo-state.dat");
    private readonly string _licenseFile = Path.Combine(Sandbox.DataDirectory, "stagelink.stagelicense");

    public LicenseTests() => File.Delete(_demoFile);

    public void Dispose()
    {
        File.Delete(_demoFile);
        File.Delete(_licenseFile);
    }

    [Fact]
    public void TheTrialLastsItsDaysThenLimitsSessionsUntilTheCapEndsIt()
    {
        var settings = new ServerSettings { DemoTrialDays = 30, DemoMaxSessions = 2 };
        var manager = new LicenseManager(settings);
        Assert.Equal((LicenseMode.DemoActive, 30), (manager.Mode, manager.TrialDaysRemaining));
        Assert.Null(manager.License);
        Assert.Matches("^[0-9A-F]{64}$", manager.MachineId);

        // "afterTrial": sessions during the trial days do not count.
        manager.RecordDemoSessionStart();
        manager.RecordDemoSessionStart();
        Assert.Equal(LicenseMode.DemoActive, manager.Mode);

        settings.DemoTrialDays = 0;
        manager.Refresh();
        Assert.Equal((LicenseMode.DemoSessionLimited, 0), (manager.Mode, manager.TrialDaysRemaining));
        Assert.Equal(settings.DemoSessionLimitMinutes, manager.SessionLimitMinutes);
        manager.RecordDemoSessionStart();
        Assert.Equal(LicenseMode.DemoSessionLimited, manager.Mode);
        manager.RecordDemoSessionStart();
        Assert.Equal(LicenseMode.DemoExhausted, manager.Mode);
        // The count is kept on disk: a restart does not give sessions back.
        Assert.Equal(LicenseMode.DemoExhausted, new LicenseManager(settings).Mode);
    }

    [Fact]
    public void SinceInstallCountsEverySessionAndAHandEditedStateIsNotReadBack()
    {
        var settings = new ServerSettings { DemoMaxSessions = 1, DemoMaxSessionsCountMode = "sinceInstall" };
        var manager = new LicenseManager(settings);
        manager.RecordDemoSessionStart();
        Assert.Equal(LicenseMode.DemoExhausted, manager.Mode);

        // The same state with its count lowered by hand no longer matches its seal: it is not
        // read back, and a new state (a new trial start) replaces it.
        string Json() => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(_demoFile).Split('.')[0]));
        var sealedJson = Json();
        Assert.Contains("\"SessionsUsed\":1", sealedJson);
        var seal = File.ReadAllText(_demoFile).Split('.')[1];
        var edited = sealedJson.Replace("\"SessionsUsed\":1", "\"SessionsUsed\":0");
        File.WriteAllText(_demoFile, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(edited)) + "." + seal);
        new LicenseManager(settings);
        Assert.NotEmpty(TrialStart(Json()));
        Assert.NotEqual(TrialStart(sealedJson), TrialStart(Json()));
    }

    private static string TrialStart(string json) => System.Text.RegularExpressions.Regex.Match(json, "\"TrialStartUtc\":\"([^\"]+)\"").Groups[1].Value;

    [Theory]
    [InlineData(true, "Signature invalide")]
    [InlineData(false, "JsonException")]
    public void ALicenceFileThatDoesNotVerifyLeavesTheTrial(bool wellFormed, string reason)
    {
        var fingerprint = new LicenseManager(new ServerSettings()).MachineId;
        File.WriteAllText(_licenseFile, wellFormed
            ? $$"""{"licenseId":"L-1","customerName":"A","customerEmail":"a@b.c","machineFingerprint":"{{fingerprint}}","issuedUtc":"2025-01-01T00:00:00Z","signature":"{{Convert.ToBase64String(new byte[256])}}"}"""
            : "{ pas du json");

        var manager = new LicenseManager(new ServerSettings());
        Assert.Equal(LicenseMode.DemoActive, manager.Mode);
        Assert.Null(manager.License);
        Assert.Contains(reason, manager.DiagnosticInfo);
    }
}
