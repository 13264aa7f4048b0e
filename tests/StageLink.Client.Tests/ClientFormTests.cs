/*
 * Runs the real ClientForm and checks it through its controls and private fields. WithWindow shows
 * the form, waits until it is visible, runs the test body and then closes it. A test that needs
 * the Host opens a TcpListener on loopback, points one of the form's channels at it and accepts
 * one connection. It then reads and writes framed messages on that stream itself. Saved settings
 * are checked by reading them back with ClientSettings.Load. The picture geometry is checked by
 * calling ComputeDisplayRect and TryMapToNormalized with worked sizes.
 */
using System.Net;
using System.Reflection;
using StageLink.Client.Net;
using StageLink.Common.Localization;
using StageLink.Common.Protocol;

namespace StageLink.Client.Tests;

/// <summary>
/// The main window as Program starts it, with its real channels; where a channel needs the Host,
/// a minimal peer on 127.0.0.1 plays the Host's side of that one channel.
/// </summary>
public class ClientFormTests
{
    private static void WithWindow(ClientSettings settings, Action<ClientForm> body)
    {
        var form = new ClientForm(settings);
        try
        {
            form.Show();
            // The body runs only once Visible is true, so it never touches controls before the
            // window is shown.
            Sandbox.PumpUntil(() => form.Visible);
            body(form);
        }
        finally
        {
            // Close (not Dispose) runs FormClosing, which stops every channel the window started.
            form.Close();
            form.Dispose();
        }
    }

    /// <summary>Closes any other window (a message box) that opens while <paramref name="act"/> runs.</summary>
    private static bool CloseDialogsWhile(Form main, Action act)
    {
        // Set inside the tick handler; it tells the caller whether any window other than the main
        // one appeared.
        var closed = false;
        // A Windows Forms timer ticks through the message loop on this thread, so it can fire
        // while act is blocked in a message box's own modal loop.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // ToList takes a snapshot because closing a form removes it from Application.OpenForms
            // while the loop would still be enumerating it.
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != main && f.Visible).ToList())
            {
                dialog.Close();
                closed = true;
            }
        };
        timer.Start();
        act();
        return closed;
    }

    [Fact]
    public void TheMainWindowShowsItsCardsFromTheSavedSettingsAndKeepsWhatChanges()
    {
        // Quality 8 and tooltips off must show in the slider and in the tooltip's Active state.
        WithWindow(new ClientSettings { QualityLevel = 8, TooltipsEnabled = false }, form =>
        {
            var slider = form.Field<ThemedSlider>("_trkQuality");
            Assert.True(form.Field<Button>("_btnDiscover").Visible && form.Field<Button>("_btnConnect").Visible && slider.Visible);
            Assert.Equal(8, slider.Value);
            Assert.False(form.Field<ToolTip>("_toolTip").Active);

            // Each change is expected to be written at once: Load reads the file back while the
            // window is still open, so (3, true) proves both were saved.
            slider.Value = 3;
            form.Field<CheckBox>("_chkTooltips").Checked = true;
            var saved = ClientSettings.Load();
            Assert.Equal((3, true), (saved.QualityLevel, saved.TooltipsEnabled));
            Assert.True(form.Field<ToolTip>("_toolTip").Active);

            // True here means the diagnostics button opened some window, which the timer closed.
            // The report file is read afterwards.
            Assert.True(CloseDialogsWhile(form, () => form.Field<Button>("_btnToggleDiagnostics").PerformClick()));
            var report = File.ReadAllText(Path.Combine(AppDataPaths.DataDirectory, "diag.txt"));
            // Nothing is connected yet, so the report must hold the initial status and the
            // decoder's waiting text.
            Assert.Contains(Loc.T("status.initial"), report);
            Assert.Contains(Loc.T("decoder.waiting"), report);
        });
    }

    [Fact]
    public void VideoFramesFromTheHostFillTheWindowAtTheirAspectRatio()
    {
        // The listener plays the Host's video port; only the first connection is accepted.
        var port = Sandbox.FreePort();
        var host = new TcpListener(IPAddress.Loopback, port);
        host.Start();
        try
        {
            WithWindow(new ClientSettings(), form =>
            {
                var id = Guid.NewGuid();
                // Key bytes 1 to 32. The VideoAuth payload must match the bytes built from the
                // same id and key exactly.
                var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
                form.Field<VideoClient>("_client").Connect("127.0.0.1", port, id, key);
                using var peer = host.Accept();
                var stream = peer.GetStream();
                var (type, auth) = stream.Read();
                Assert.Equal(MessageType.VideoAuth, type);
                Assert.Equal(new VideoAuth(id, key).ToBytes(), auth);

                // The last argument numbers the messages 1, 2, 3 in order, and _sequenceGaps is
                // expected to stay 0.
                stream.Write(MessageType.VideoFormatInfo, new VideoFormatInfo(320, 180).ToBytes(), 1);
                stream.Write(MessageType.VideoFrameJpeg, Sandbox.Jpeg(320, 180), 2);
                // The timestamp is 80 ms in the past, so the measured latency must reach at least
                // 80 ms.
                stream.Write(MessageType.FrameTimestamp, BitConverter.GetBytes(DateTime.UtcNow.Ticks - TimeSpan.FromMilliseconds(80).Ticks), 3);

                var preview = form.Field<Control>("_preview");
                Sandbox.PumpUntil(() => form.Field<int>("_frameWidth") == 320 && form.Field<int>("_frameHeight") == 180 && preview.Visible);
                // 320/180 is 16/9, about 1.778; the preview must keep that ratio within 0.03
                // however the window is sized.
                Assert.InRange((double)preview.ClientSize.Width / preview.ClientSize.Height, 16 / 9.0 - 0.03, 16 / 9.0 + 0.03);
                // No H.264 decoder exists here: the status says so, and the JPEG frames are shown.
                Assert.Equal(Loc.F("decoder.failure", 320, 180), form.Field<string>("_decoderStatusText"));
                Assert.Equal(0, form.Field<long>("_sequenceGaps"));
                Sandbox.PumpUntil(() => form.Field<double>("_lastLatencyMs") >= 80);
            });
        }
        finally
        {
            // Stopped in finally so the port is released even when an assertion fails.
            host.Stop();
        }
    }

    [Fact]
    public void HostSoundIsPlayedUntilMuted()
    {
        const byte Tone = 0x5A;
        // Counts the tone bytes in the output file; a missing file counts as 0.
        long Count() => File.Exists(Sandbox.WaveOut) ? ReadShared(Sandbox.WaveOut).LongCount(b => b == Tone) : 0;
        long Length() => File.Exists(Sandbox.WaveOut) ? new FileInfo(Sandbox.WaveOut).Length : 0;
        // 1600 bytes at 16,000 bytes a second is 0.1 s of sound.
        var chunk = Enumerable.Repeat(Tone, 1600).ToArray();
        var port = Sandbox.FreePort();
        var host = new TcpListener(IPAddress.Loopback, port);
        host.Start();
        try
        {
            WithWindow(new ClientSettings(), form =>
            {
                form.Field<AudioClient>("_audioClient").Connect("127.0.0.1", port, Guid.NewGuid(), new byte[32]);
                using var peer = host.Accept();
                var stream = peer.GetStream();
                Assert.Equal(MessageType.AudioAuth, stream.Read().Type);
                // The baseline leaves out tone bytes already in the file before this test.
                var before = Count();
                stream.Write(MessageType.AudioFormatInfo, new AudioFormatInfo(8000, 1, 16, false).ToBytes());
                stream.Write(MessageType.AudioFrame, chunk);
                Sandbox.PumpUntil(() => Count() >= before + chunk.Length);

                form.Field<CheckBox>("_chkMuted").Checked = true;
                // The played count and file length are taken after muting. Later growth in the
                // file must come with no new tone bytes.
                var played = Count();
                var length = Length();
                stream.Write(MessageType.AudioFrame, chunk);
                // 8000 Hz 16-bit mono: 16,000 bytes a second; wait until the muted chunk's time has passed.
                Sandbox.PumpUntil(() => Length() >= length + 8000);
                // 8000 bytes is 0.5 s, five times the muted chunk, so the chunk would have shown
                // up had it been played.
                Assert.Equal(played, Count());
            });
        }
        finally
        {
            host.Stop();
        }
    }

    [Fact]
    public void AfterApprovalFilesFromTheHostReachTheClipboardAndCtrlVSendsThemBack()
    {
        // The port block is used as video at port, the Host receiver at port + 2, the push target
        // at port + 3 and audio at port + 4.
        var port = Sandbox.FreePort(following: 4);
        // Key bytes 255 down to 224; the same key is stored by pairing and used by both file
        // directions.
        var key = Enumerable.Range(0, 32).Select(i => (byte)(255 - i)).ToArray();
        // The Host's video and audio ports accept and stay quiet; its file receiver is played by
        // the Control's own receiver, which speaks the same exchange.
        var video = new TcpListener(IPAddress.Loopback, port);
        var audio = new TcpListener(IPAddress.Loopback, port + 4);
        video.Start();
        audio.Start();
        FilePullListener? hostReceiver = null;
        try
        {
            WithWindow(new ClientSettings(), form =>
            {
                var identity = form.Field<Security.DeviceIdentity>("_identity");
                // Plays the Host's file receiver. Files sent back by Ctrl+V must arrive here,
                // authenticated with the window's own device id and the paired key.
                hostReceiver = new FilePullListener(port + 2, identity.DeviceId, key);
                var sentBack = new System.Collections.Concurrent.BlockingCollection<string>();
                hostReceiver.FileReceived += (_, info) => sentBack.Add(info.Path);
                hostReceiver.Start();
                form.Field<TextBox>("_txtHost").Text = "127.0.0.1";
                form.Field<TextBox>("_txtPort").Text = port.ToString();
                // The key OnPairingResult stores under is this "host:port" string, which the store
                // lookup below repeats.
                form.SetField("_pendingServerKey", "127.0.0.1:" + port);

                form.Call("OnPairingResult", new PairingResult(PairingStatus.Approved, key, ""));
                Assert.True(Security.PairedServersStore.Load().TryGetKey("127.0.0.1:" + port, out var kept));
                Assert.Equal(key, kept);

                var file = Path.Combine(Sandbox.Root, "from-host-" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(file, "hello from the host");
                // Pushes to port + 3 with the window's id and key. The file reaching the clipboard
                // shows the window listens there.
                var push = FileTransferClient.SendFileAsync("127.0.0.1", port + 3, identity.DeviceId, key, file, null);
                Sandbox.PumpUntil(() => push.IsCompleted && Clipboard.ContainsFileDropList());
                Assert.True(push.Result.Ok);
                var pasted = Clipboard.GetFileDropList().Cast<string>().Single();
                Assert.Equal("hello from the host", File.ReadAllText(pasted));

                form.ActiveControl = null;
                form.Call("OnKeyDown", new KeyEventArgs(Keys.Control | Keys.V));
                string? back = null;
                // TryTake returns at once, so PumpUntil keeps retrying until the Host receiver
                // reports the file sent back.
                Sandbox.PumpUntil(() => sentBack.TryTake(out back));
                Assert.Equal("hello from the host", File.ReadAllText(back!));
            });
        }
        finally
        {
            // Null when the window failed before the receiver was made.
            hostReceiver?.Dispose();
            video.Stop();
            audio.Stop();
        }
    }

    private static byte[] ReadShared(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var ms = new MemoryStream();
        file.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Rows: 2000x1000 in 800x600 scales by min(0.4, 0.6) = 0.4 to 800x400, centred at y = 100.
    /// 1000x2000 scales by min(0.8, 0.3) = 0.3 to 300x600, centred at x = 250. A zero frame gives
    /// an empty rectangle.
    /// </summary>
    [Theory]
    [InlineData(2000, 1000, 800, 600, 0, 100, 800, 400)]
    [InlineData(1000, 2000, 800, 600, 250, 0, 300, 600)]
    [InlineData(0, 0, 800, 600, 0, 0, 0, 0)]
    public void ThePictureIsLetterboxedInsideThePreview(int frameW, int frameH, int boxW, int boxH, int x, int y, int w, int h)
    {
        // ComputeDisplayRect is private and static, so it is reached by reflection with no
        // instance.
        var compute = typeof(ClientForm).GetMethod("ComputeDisplayRect", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(new Rectangle(x, y, w, h), compute.Invoke(null, [frameW, frameH, boxW, boxH]));
    }

    [Fact]
    public void PointerPositionsMapIntoThePictureNotIntoItsBars()
    {
        WithWindow(new ClientSettings(), form =>
        {
            form.Call("EnterConnectedView");
            var preview = form.Field<Control>("_preview");
            // Adds the height the other controls take, so the preview itself comes out at exactly
            // 800x600.
            form.ClientSize = new Size(800, 600 + form.ClientSize.Height - preview.ClientSize.Height);
            Sandbox.PumpUntil(() => preview.ClientSize == new Size(800, 600));
            (bool Inside, float X, float Y) Map(int px, int py, bool clamp = false)
            {
                // The method's two float outputs come back in args[1] and args[2].
                object[] args = [new Point(px, py), 0f, 0f, clamp];
                var inside = (bool)form.Call("TryMapToNormalized", args)!;
                return (inside, (float)args[1], (float)args[2]);
            }

            Assert.False(Map(400, 300).Inside);              // no frame shown yet: nothing is sent
            form.SetField("_frameWidth", 2000);
            form.SetField("_frameHeight", 1000);            // picture at (0,100) 800x400
            // Centre (400, 300) maps to ((400-0)/800, (300-100)/400) = (0.5, 0.5).
            Assert.Equal((true, 0.5f, 0.5f), Map(400, 300));
            Assert.Equal((true, 0f, 0f), Map(0, 100));
            // y = 50 lies above the picture's top at 100. Without clamping the point is rejected;
            // with clamping y becomes 0.
            Assert.False(Map(400, 50).Inside);                // in the bar above the picture
            Assert.Equal((true, 0.5f, 0f), Map(400, 50, clamp: true));
        });
    }
}
