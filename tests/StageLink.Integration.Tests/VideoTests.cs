using StageLink.Client;
using StageLink.Server;

namespace StageLink.Integration.Tests;

/// <summary>H4 / C4 / C5 between the two main windows: once paired, the Host's StreamingService
/// (VideoServer) sends its screen to the Control's VideoClient, which shows it; the Control's
/// quality slider sets the Host's rate; disconnecting stops the Host's capture.</summary>
public sealed class VideoTests
{
    [Fact]
    public void TheHostsScreenIsShownOnTheControlAtTheRateOfItsQualitySlider()
    {
        using var programs = new Programs();
        var desk = programs.Desk;
        var service = programs.Host.Field<StreamingService>("_service");
        programs.ConnectAndWatch();

        var screen = Screen.PrimaryScreen.Bounds.Size;
        Assert.Equal(screen, desk.Run(() => new Size(programs.Control.Field<int>("_frameWidth"), programs.Control.Field<int>("_frameHeight"))));
        var preview = desk.Run(() => programs.Preview.ClientSize);
        Assert.InRange((double)preview.Width / preview.Height, (double)screen.Width / screen.Height - 0.03, (double)screen.Width / screen.Height + 0.03);
        // The statistics count the frames shown each second and the latency of their capture time.
        Sandbox.Eventually(() => desk.Run(() => programs.Control.Field<int>("_lastFps") > 0 && programs.Control.Field<double>("_lastLatencyMs") > 0), "frames and latency counted");

        // The slider's level 7 is 24 fps at 8 Mbit/s: the Host's capture and encoder take it.
        desk.Run(() => programs.Control.Field<ThemedSlider>("_trkQuality").Value = 7);
        Sandbox.Eventually(() => service.Field<int>("_fps") == 24 && service.Field<int>("_bitrate") == 8_000_000, "the Host's new rate");

        programs.Disconnect();
        Sandbox.Eventually(() => !service.Field<bool>("_activeResourcesRunning"), "the Host's capture stopped");
    }
}
