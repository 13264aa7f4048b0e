/*
 * Main window of a remote-viewing client. It first shows an idle screen for finding or typing a
 * server address. Connecting opens the control channel first, and only an approved pairing result
 * opens video, audio and a file-pull listener, on ports derived from the video port. Incoming
 * video messages are decoded (H.264 or JPEG) into a single pending-frame slot, which the UI thread
 * drains and hands to a D3D11 presenter. Mouse, keyboard, clipboard text and dropped or pasted
 * files go back through the control client and file transfer. Shared fields such as the current
 * server key and the last frame size gate input mapping and file sending, and DoDisconnect resets
 * them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using StageLink.Client.Audio;
using StageLink.Client.Core;
using StageLink.Client.Decoding;
using StageLink.Client.Net;
using StageLink.Client.Rendering;
using StageLink.Client.Security;
using StageLink.Client.Discovery;
using StageLink.Common.Localization;
using StageLink.Common.Protocol;

namespace StageLink.Client
{
    public sealed partial class ClientForm : Form
    {
        /// <summary>
        /// Appears in the window title, in the session-start log event and in the header line of
        /// the diagnostic report.
        /// </summary>
        private const string BuildTag = "build-111 TRACE";
        /// <summary>
        /// All channel ports are derived from the video port typed in the port box. With 8765, for
        /// example, control is 8766, outgoing files 8767, incoming files 8768 and audio 8769.
        /// </summary>
        private const int ControlPortOffset = 1; // control TCP = port vidéo + 1
        private const int FileTransferPortOffset = 2; // transfert fichier TCP = port vidéo + 2
        private const int FilePullPortOffset = 3; // réception de fichier depuis le serveur (sens inverse) = port vidéo + 3
        private const int AudioPortOffset = 4; // flux audio live = port vidéo + 4
        /// <summary>
        /// Starting window size, and also the fallback size in DoDisconnect when the idle-size
        /// closure has not been built.
        /// </summary>
        private const int InitialWidth = 480;
        private const int InitialHeight = 640;
        /// <summary>
        /// Persistent user settings. The quality level, tooltip flag and language code are written
        /// back with Save as soon as each one changes.
        /// </summary>
        private readonly ClientSettings _settings;
        private readonly TextBox _txtHost = new() { Text = "192.168.1.", Width = 150 };
        private readonly TextBox _txtPort = new() { Text = "8765", Width = 60 };
        private readonly Button _btnDiscover = new() { Text = Loc.T("btn.discover"), AutoSize = true };
        private readonly ComboBox _cmbDiscovered = new() { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList, Visible = false };
        private readonly Button _btnConnect = new() { Text = Loc.T("btn.connect"), AutoSize = true };
        private readonly Button _btnDisconnect = new() { Text = Loc.T("btn.disconnect"), AutoSize = true, Enabled = false };
        /// <summary>
        /// The overlay buttons sit in _connectedTopBar, which is shown only in the connected view.
        /// The constructor positions them by hand after layout, and their right anchor keeps them
        /// against the right edge when the window is resized.
        /// </summary>
        private readonly Button _btnDisconnectOverlay = new() { Text = Loc.T("btn.disconnect"), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        private readonly Button _btnBrowseOverlay = new() { Text = Loc.T("btn.browse"), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        /// <summary>
        /// Hidden while idle. EnterConnectedView shows it and ExitConnectedView hides it again.
        /// </summary>
        private readonly Panel _connectedTopBar = new() { Dock = DockStyle.Top, Height = 36, Visible = false };
        private readonly CheckBox _chkMuted = new() { Text = Loc.T("chk.muted"), AutoSize = true, Padding = new Padding(8, 4, 0, 0) };
        private readonly Label _lblStep1 = new()
        {
            AutoSize = true,
            Text = Loc.T("flow.step1"),
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Theme.Accent,
        };
        private readonly Label _lblStep2 = new()
        {
            AutoSize = true,
            Text = Loc.T("flow.step2"),
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Theme.Accent,
        };
        private readonly Label _lblWifiHint = new()
        {
            AutoSize = true,
            MaximumSize = new Size(MaxStatusLabelWidth, 0),
            TextAlign = ContentAlignment.TopCenter,
            Text = Loc.T("flow.wifiHint"),
            ForeColor = Theme.Muted,
        };
        /// <summary>
        /// The slider range comes from QualityPreset, and QualityPreset.Resolve turns the chosen
        /// level into a frame-rate and bitrate ceiling for the server.
        /// </summary>
        private readonly ThemedSlider _trkQuality = new ThemedSlider { Minimum = QualityPreset.MinLevel, Maximum = QualityPreset.MaxLevel, Width = 140 };
        private readonly RenderSurface _preview = new() { Dock = DockStyle.Fill, Visible = false };
        /// <summary>
        /// Created here but only bound to the preview window handle in the Load handler. Every
        /// frame upload and Render call goes through it.
        /// </summary>
        private readonly D3D11Presenter _presenter = new();
        /// <summary>
        /// Resolution of the last VideoFormatInfo. The -1 start value makes the first format
        /// message count as a resolution change, so the window is resized once per connection;
        /// DoDisconnect sets it back to -1.
        /// </summary>
        private int _lastFormatWidth = -1;
        private int _lastFormatHeight = -1;
        /// <summary>
        /// Built in the constructor from local panels. It returns the client size the idle or
        /// connecting view needs, and it also re-centers panels as a side effect.
        /// </summary>
        private Func<Size>? _computeIdleContentSize;
        /// <summary>
        /// True from DoConnect until the first format message (EnterConnectedView) or DoDisconnect.
        /// _refreshConnectingPresentation reads it to choose between the connecting card and the
        /// idle cards.
        /// </summary>
        private bool _connectingUiActive;
        private Action? _refreshConnectingPresentation;
        /// <summary>
        /// Every top-level row hidden in the connected view, including the header and divider.
        /// ExitConnectedView makes all of them visible again.
        /// </summary>
        private Control[] _idleRows = Array.Empty<Control>();
        /// <summary>
        /// Added to the idle content height as slack. The same value also serves as card padding,
        /// as the cancel row's top margin, and as the width inset of the painted rounded
        /// rectangles.
        /// </summary>
        private const int IdleHeightSafetyMargin = 16;
        private const int IdleWidthSafetyMargin = 24;
        /// <summary>
        /// Minimum idle client width, used when the info panel's preferred width plus the width
        /// margin is smaller.
        /// </summary>
        private const int IdleWidthFloor = 419;
        private const int IdleCardWidth = 387;
        /// <summary>
        /// Usable width inside a card: 387 minus 20 px of padding on each side gives 347. Each card
        /// row is centered against this value.
        /// </summary>
        private const int IdleCardInnerWidth = 347;
        private const int MaxStatusLabelWidth = 440;
        /// <summary>
        /// Status labels wrap at 440 px because of MaximumSize, so a long message grows in height.
        /// Their TextChanged handlers then recompute the window size.
        /// </summary>
        private readonly Label _lblStatus = new() { AutoSize = true, MaximumSize = new Size(MaxStatusLabelWidth, 0), TextAlign = ContentAlignment.TopCenter, Text = Loc.T("status.initial") };
        private readonly Label _lblControlStatus = new() { AutoSize = true, MaximumSize = new Size(MaxStatusLabelWidth, 0), TextAlign = ContentAlignment.TopCenter, Text = Loc.T("control.initial") };
        /// <summary>
        /// These three strings are not bound to any label. Here they are read by
        /// WriteDiagnosticReport when the diagnostic button is clicked.
        /// </summary>
        private string _decoderStatusText = Loc.T("decoder.waiting");
        private string _statsText = Loc.T("stats.initial");
        private string _logFileText = "Journal : -";
        private readonly Label _lblPairingStatus = new() { AutoSize = true, MaximumSize = new Size(MaxStatusLabelWidth, 0), TextAlign = ContentAlignment.TopCenter, Text = Loc.T("pairing.initial") };
        private readonly Label _lblFileTransfer = new() { AutoSize = true, MaximumSize = new Size(MaxStatusLabelWidth, 0), TextAlign = ContentAlignment.TopCenter, Visible = false };
        /// <summary>
        /// Files waiting to be sent. relativeName is null for a single file and "folder/sub/file"
        /// for files found inside a dropped folder. _processingOutgoingQueue stays true while a
        /// drain loop runs, so a second loop is not started.
        /// </summary>
        private readonly Queue<(string path, string? relativeName)> _outgoingFileQueue = new();
        private bool _processingOutgoingQueue;
        /// <summary>
        /// Distinct local paths received from the server in the current batch. _pullBatchFilesSeen
        /// counts every receive notification, duplicates included. FinalizePullBatch and the error
        /// path clear both.
        /// </summary>
        private readonly List<string> _pullBatch = new();
        private int _pullBatchFilesSeen;
        private readonly Button _btnToggleDiagnostics = new() { Text = Loc.T("btn.diagnostic"), Margin = new Padding(0, 8, 0, 0) };
        private readonly ToolTip _toolTip = new() { InitialDelay = 300, ReshowDelay = 100, AutoPopDelay = 15000 };
        private readonly CheckBox _chkTooltips = new() { Text = Loc.T("chk.tooltips"), AutoSize = true, Checked = true };
        private readonly ComboBox _cmbLanguage = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        /// <summary>
        /// One-second tick that turns the per-frame accumulators into the statistics text, samples
        /// CPU and memory, and sends a ping.
        /// </summary>
        private readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 1000 };
        /// <summary>
        /// Restarted on every quality slider change, so the settings message is sent only 400 ms
        /// after the last movement.
        /// </summary>
        private readonly System.Windows.Forms.Timer _settingsDebounceTimer = new() { Interval = 400 };
        /// <summary>
        /// Identity and paired-server store are loaded at field initialisation, before the
        /// constructor body runs. Both are used when pairing and when opening each channel.
        /// </summary>
        private readonly DeviceIdentity _identity = DeviceIdentity.Load();
        private readonly PairedServersStore _pairedServers = PairedServersStore.Load();
        private readonly VideoClient _client = new();
        private readonly AudioClient _audioClient = new();
        private readonly AudioPlayback _audioPlayback = new();
        private readonly ControlClient _control = new();
        /// <summary>
        /// Created on the first approved pairing and disposed and nulled on disconnect. While it
        /// exists, a left press on the preview also starts drag tracking with mouse capture.
        /// </summary>
        private FilePullListener? _filePull;
        /// <summary>
        /// Non-null only while the modal remote browser is open. Pull list responses and pull
        /// errors are forwarded to it.
        /// </summary>
        private RemoteFileBrowserDialog? _remoteBrowser;
        /// <summary>
        /// Keys whose KeyDown was swallowed because their character goes through KeyPress. Their
        /// KeyUp is swallowed as well, so the server never sees a lone release. The set is cleared
        /// on Deactivate and on disconnect.
        /// </summary>
        private readonly HashSet<Keys> _deferredKeys = new();
        private bool _dragButtonDown;
        /// <summary>
        /// Set when Ctrl+V was turned into a file send, so the matching V release is not forwarded
        /// to the server.
        /// </summary>
        private bool _suppressNextVUp;
        private readonly ClipboardTextWatcher _clipboardTextWatcher = new();
        /// <summary>
        /// Last normalized position sent to the server. The Ctrl+V file paste replays a click at
        /// this point; it stays null until the pointer has crossed the displayed image.
        /// </summary>
        private float? _lastMouseNormX;
        private float? _lastMouseNormY;
        /// <summary>
        /// Local selection-rectangle state. The server reports the custom picker as active, a left
        /// press then makes a candidate, and movement beyond half the drag size makes it visible.
        /// The start point is stored normalized so the anchor follows the image if the preview is
        /// resized.
        /// </summary>
        private bool _customPickerActive;
        private bool _selectionLocalCandidate;
        private bool _selectionLocalVisible;
        private float _selectionStartNormX;
        private float _selectionStartNormY;
        private Point _selectionMouseDownPoint;
        private SelectionRectangleOverlayForm? _selectionOverlay;
        /// <summary>
        /// Recreated on every VideoFormatInfo message. While it is null, H.264 frames are ignored.
        /// </summary>
        private H264StreamDecoder? _decoder;
        private readonly StatsLogger _logger = new();
        /// <summary>
        /// Single-slot hand-off from the receiving thread to the UI thread. At most one frame
        /// waits, and a newer frame replaces and disposes an older one. _renderScheduled is true
        /// while a RenderLatestFrame call is posted or running. Both fields are only touched under
        /// _pendingFrameLock.
        /// </summary>
        private DecodedFrame? _pendingFrame;
        private readonly object _pendingFrameLock = new();
        private bool _renderScheduled;
        /// <summary>
        /// Size of the last frame handed to the presenter. Zero means no image, which makes
        /// TryMapToNormalized fail, so no mouse coordinates are sent before the first frame.
        /// </summary>
        private int _frameWidth;
        private int _frameHeight;
        /// <summary>
        /// _pendingServerKey is host and video port joined by a colon, the lookup key in the
        /// paired-server store. _currentServerKey holds the pairing key bytes; it is null until a
        /// stored or newly approved key exists, and file drops and sends are refused while it is
        /// null.
        /// </summary>
        private string? _pendingServerKey;
        private byte[]? _currentServerKey;
        private bool _shuttingDown;
        /// <summary>
        /// Counters shown in the statistics line. They are updated with Interlocked in
        /// OnMessageReceived and reset by DoConnect. A null _lastSequence means the next message
        /// cannot count as a gap.
        /// </summary>
        private long _messagesReceived;
        private long _bytesReceived;
        private long _sequenceGaps;
        private uint? _lastSequence;
        /// <summary>
        /// Incremented for each frame given to ShowFrame, including frames later replaced before
        /// rendering. Each timer tick copies it to _lastFps and sets it back to zero.
        /// </summary>
        private int _framesThisSecond;
        private int _lastFps;
        /// <summary>
        /// Decode and render timing sums and maxima for the current one-second window. The timer
        /// divides by the sample counts and then clears everything.
        /// </summary>
        private double _mfMsSum;
        private double _mfMsMax;
        private double _convertMsSum;
        private double _convertMsMax;
        private int _timingSamples;
        private double _renderMsSum;
        private double _renderMsMax;
        private int _renderSamples;
        private readonly Process _process = Process.GetCurrentProcess();
        /// <summary>
        /// Previous CPU time and wall-clock sample, so each tick measures the CPU used since the
        /// last tick.
        /// </summary>
        private TimeSpan _lastCpuTime = Process.GetCurrentProcess().TotalProcessorTime;
        private DateTime _lastCpuSampleAt = DateTime.UtcNow;
        private double _lastLatencyMs;
        /// <summary>
        /// -1 until the first pong arrives, which keeps the ping segment out of the statistics
        /// text.
        /// </summary>
        private double _lastPingMs = -1;
        /// <summary>
        /// Ensures each channel shows its connection-lost message box once per loss. The flag is
        /// cleared only when that channel reports Connected or UserDisconnected.
        /// </summary>
        private bool _videoConnectionLostNotified;
        private bool _controlConnectionLostNotified;

        /// <summary>
        /// Builds the whole window in code and wires every event. Preferred sizes used for
        /// centering are measured only after the theme and button styling are applied, and the
        /// quality and language controls get their initial values before their change handlers are
        /// attached, so start-up does not save settings or show a restart prompt.
        /// </summary>
        public ClientForm(ClientSettings settings)
        {
            Diagnostics.StartupLog.Mark("ClientForm ctor: debut");
            _settings = settings;

            Text = Loc.F("title", BuildTag);
            Width = InitialWidth;
            Height = InitialHeight;
            // Fixed size with no maximize while idle, because the idle size is computed.
            // EnterConnectedView makes the window resizable.
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            // With KeyPreview the form's KeyDown, KeyPress and KeyUp handlers see keys before the
            // focused child does, which is how keystrokes reach the server.
            KeyPreview = true;
            TrySetIcon();

            // Header drawn by hand: chain logo, a two-colour wordmark and a subtitle. The two
            // fonts are created once and captured by the paint handler.
            var headerPanel = new Panel { Dock = DockStyle.Top, Height = 78 };
            var headerWordmarkFont = new Font("Segoe UI", 17, FontStyle.Bold);
            var headerTagFont = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            headerPanel.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var logoRect = new RectangleF(14, 16, 22, 18);
                Theme.DrawChainLogo(g, logoRect, Theme.Blue);
                // Both halves are measured with NoPadding so "Link" can start exactly at the right
                // edge of "Stage": it is drawn at wordmarkX plus the measured width of "Stage".
                var stageSize = TextRenderer.MeasureText("Stage", headerWordmarkFont, Size.Empty, TextFormatFlags.NoPadding);
                var linkSize = TextRenderer.MeasureText("Link", headerWordmarkFont, Size.Empty, TextFormatFlags.NoPadding);
                var wordmarkX = (int)(logoRect.Right + 10);
                var stageRect = new Rectangle(wordmarkX, 12, stageSize.Width, stageSize.Height);
                TextRenderer.DrawText(g, "Stage", headerWordmarkFont, stageRect, Theme.Text, TextFormatFlags.NoPadding);
                var linkRect = new Rectangle(wordmarkX + stageSize.Width, 12, linkSize.Width, linkSize.Height);
                TextRenderer.DrawText(g, "Link", headerWordmarkFont, linkRect, Theme.Blue, TextFormatFlags.NoPadding);
                // Subtitle sits 4 px under the wordmark in a fixed 320 x 18 box, left aligned.
                var tagRect = new Rectangle(wordmarkX, stageRect.Bottom + 4, 320, 18);
                TextRenderer.DrawText(g, Loc.T("role.control.subtitle"), headerTagFont, tagRect, Theme.Muted, TextFormatFlags.Left);
            };
            headerPanel.Controls.Add(_cmbLanguage);
            _cmbLanguage.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Keeps the language picker 14 px from the right edge and vertically centered. It is
            // called from the header's Resize event, and Math.Max stops a short header from
            // pushing the picker above the top.
            void PositionLanguagePicker()
            {
                _cmbLanguage.Location = new Point(headerPanel.ClientSize.Width - _cmbLanguage.Width - 14,
                    Math.Max(0, (headerPanel.Height - _cmbLanguage.Height) / 2));
            }
            headerPanel.Resize += (_, _) => PositionLanguagePicker();

            // Carte "connexion en cours": affichee entre le clic sur Connexion et l'arrivee du
            // flux video; elle reprend les labels d'etat (video, controle, appairage).
            var connectingCard = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Padding = new Padding(28, 26, 28, 22),
                Visible = false,
            };
            // The rounded rectangle is inset 8 px on the left and 4 px on top, and is 16 px
            // narrower and 8 px shorter than the card. Math.Max(1, ...) keeps the path valid while
            // the card still has zero size.
            connectingCard.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var path = Theme.RoundedRectPath(new Rectangle(8, 4, Math.Max(1, connectingCard.Width - IdleHeightSafetyMargin), Math.Max(1, connectingCard.Height - 8)), 14);
                using var fill = new SolidBrush(Theme.Panel);
                g.FillPath(fill, path);
                using var pen = new Pen(Theme.Border, 1.5f);
                g.DrawPath(pen, path);
            };
            var spinnerRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 10),
            };
            // Turns only while the connecting card is active; _refreshConnectingPresentation
            // starts and stops it.
            var connectingSpinner = new ConnectingSpinner();
            spinnerRow.Controls.Add(connectingSpinner);
            connectingCard.Controls.Add(spinnerRow);

            // Title reuses the connect button text with an ellipsis appended, so it follows the
            // current language.
            var connectingTitle = new Label
            {
                Text = Loc.T("btn.connect") + "…",
                AutoSize = true,
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 14),
            };
            connectingCard.Controls.Add(connectingTitle);

            // The three status labels are the same instances the status handlers update, so the
            // connecting card shows live video, control and pairing state.
            var statusLabels = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
            };
            statusLabels.Controls.Add(_lblStatus);
            statusLabels.Controls.Add(_lblControlStatus);
            statusLabels.Controls.Add(_lblPairingStatus);
            connectingCard.Controls.Add(statusLabels);

            // Cancelling during connection goes through DisconnectByUser, the same path as the
            // disconnect buttons.
            var cancelButton = new Button { Text = Loc.T("dialog.btn.cancel"), AutoSize = true };
            var cancelRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(0, IdleHeightSafetyMargin, 0, 0),
            };
            cancelRow.Controls.Add(cancelButton);
            connectingCard.Controls.Add(cancelRow);

            // Equal minimum and maximum width fix the card at 387 px while its height still
            // follows its contents.
            var discoverCard = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Padding = new Padding(20, 20, 20, 20),
                MinimumSize = new Size(IdleCardWidth, 0),
                MaximumSize = new Size(IdleCardWidth, 0),
            };
            discoverCard.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var path = Theme.RoundedRectPath(new Rectangle(8, 4, Math.Max(1, discoverCard.Width - IdleHeightSafetyMargin), Math.Max(1, discoverCard.Height - 8)), 14);
                using var fill = new SolidBrush(Theme.Panel);
                g.FillPath(fill, path);
                using var pen = new Pen(Theme.Border, 1.5f);
                g.DrawPath(pen, path);
            };
            var discoverIcon = new Panel { Width = 40, Height = 40, Margin = new Padding(0, 0, 14, 8) };
            discoverIcon.Paint += (_, e) => Theme.DrawSearchGlyph(e.Graphics, new RectangleF(0, 0, discoverIcon.Width, discoverIcon.Height), Theme.Blue);
            var discoverHeaderRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
            };
            discoverHeaderRow.Controls.Add(discoverIcon);
            discoverHeaderRow.Controls.Add(_lblStep1);
            discoverCard.Controls.Add(discoverHeaderRow);
            var discoverCaption = new Label
            {
                Text = Loc.T("tt.discover"),
                AutoSize = true,
                MaximumSize = new Size(320, 0),
                TextAlign = ContentAlignment.TopCenter,
                ForeColor = Theme.Muted,
                Margin = new Padding(0, 0, 0, 12),
            };
            discoverCard.Controls.Add(discoverCaption);
            discoverCard.Controls.Add(_btnDiscover);
            discoverCard.Controls.Add(_cmbDiscovered);

            // The wrapper takes the full docked width, and its Resize handler centers the
            // fixed-width card inside it. The wrapper's height is set from the card in
            // _computeIdleContentSize.
            var discoverCardWrapper = new Panel { Dock = DockStyle.Top };
            discoverCardWrapper.Controls.Add(discoverCard);
            discoverCardWrapper.Resize += (_, _) => discoverCard.Location = new Point(Math.Max(0, (discoverCardWrapper.ClientSize.Width - discoverCard.Width) / 2), 0);

            // Spacer between the two cards. It reuses the 24 px width margin as its height and
            // draws a divider inset 28 px on each side.
            var cardsDivider = new Panel { Dock = DockStyle.Top, Height = IdleWidthSafetyMargin };
            cardsDivider.Paint += (_, e) => Theme.DrawDivider(e.Graphics, new Rectangle(28, 0, Math.Max(1, cardsDivider.Width - 56), cardsDivider.Height), Theme.Border);

            // Same fixed-width layout as the discover card, but filled with Panel2 and outlined
            // with a thinner 1 px pen.
            var manualCard = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Padding = new Padding(20, IdleHeightSafetyMargin, 20, IdleHeightSafetyMargin),
                MinimumSize = new Size(IdleCardWidth, 0),
                MaximumSize = new Size(IdleCardWidth, 0),
            };
            manualCard.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var path = Theme.RoundedRectPath(new Rectangle(8, 4, Math.Max(1, manualCard.Width - IdleHeightSafetyMargin), Math.Max(1, manualCard.Height - 8)), 14);
                using var fill = new SolidBrush(Theme.Panel2);
                g.FillPath(fill, path);
                using var pen = new Pen(Theme.Border, 1.0f);
                g.DrawPath(pen, path);
            };
            var manualIcon = new Panel { Width = 32, Height = 32, Margin = new Padding(0, 0, 10, 6) };
            manualIcon.Paint += (_, e) => Theme.DrawMonitorGlyph(e.Graphics, new RectangleF(0, 0, manualIcon.Width, manualIcon.Height), Theme.Muted);
            var manualHeaderRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
            };
            manualHeaderRow.Controls.Add(manualIcon);
            manualHeaderRow.Controls.Add(_lblStep2);
            manualCard.Controls.Add(manualHeaderRow);
            // Host and port boxes with their captions. DoConnect and the pairing handler read
            // these boxes directly.
            var hostRow = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
            hostRow.Controls.Add(new Label { Text = Loc.T("lbl.ip"), AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
            hostRow.Controls.Add(_txtHost);
            hostRow.Controls.Add(new Label { Text = Loc.T("lbl.port"), AutoSize = true, Padding = new Padding(8, 6, 4, 0) });
            hostRow.Controls.Add(_txtPort);
            manualCard.Controls.Add(hostRow);
            var manualButtonsRow = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
            manualButtonsRow.Controls.Add(_btnConnect);
            manualButtonsRow.Controls.Add(_btnDisconnect);
            manualCard.Controls.Add(manualButtonsRow);

            var manualCardWrapper = new Panel { Dock = DockStyle.Top };
            manualCardWrapper.Controls.Add(manualCard);
            manualCardWrapper.Resize += (_, _) => manualCard.Location = new Point(Math.Max(0, (manualCardWrapper.ClientSize.Width - manualCard.Width) / 2), 0);

            // Quality slider and mute box, using the same card painting as the manual card.
            var settingsPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Padding = new Padding(20, IdleHeightSafetyMargin, 20, IdleHeightSafetyMargin),
                MinimumSize = new Size(IdleCardWidth, 0),
                MaximumSize = new Size(IdleCardWidth, 0),
            };
            settingsPanel.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var path = Theme.RoundedRectPath(new Rectangle(8, 4, Math.Max(1, settingsPanel.Width - IdleHeightSafetyMargin), Math.Max(1, settingsPanel.Height - 8)), 14);
                using var fill = new SolidBrush(Theme.Panel2);
                g.FillPath(fill, path);
                using var pen = new Pen(Theme.Border, 1.0f);
                g.DrawPath(pen, path);
            };
            var qualityLabel = new Label { Text = Loc.T("lbl.quality"), AutoSize = true, Padding = new Padding(0, 10, 4, 0) };
            var qualityRow = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
            qualityRow.Controls.Add(qualityLabel);
            qualityRow.Controls.Add(_trkQuality);
            settingsPanel.Controls.Add(qualityRow);
            settingsPanel.Controls.Add(_chkMuted);
            var settingsPanelWrapper = new Panel { Dock = DockStyle.Top };
            settingsPanelWrapper.Controls.Add(settingsPanel);
            settingsPanelWrapper.Resize += (_, _) => settingsPanel.Location = new Point(Math.Max(0, (settingsPanelWrapper.ClientSize.Width - settingsPanel.Width) / 2), 0);

            // Tooltip switch, Wi-Fi hint and diagnostic button. Its preferred width sets the
            // shared width of all centered panels.
            var infoPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Padding = new Padding(28, 10, 28, 10),
            };
            _lblWifiHint.TextAlign = ContentAlignment.TopCenter;
            _lblWifiHint.Margin = new Padding(0, 0, 0, 8);
            infoPanel.Controls.Add(_lblWifiHint);
            _chkTooltips.Margin = new Padding(0, 0, 0, 8);
            infoPanel.Controls.Add(_chkTooltips);
            infoPanel.Controls.Add(_btnToggleDiagnostics);

            // Bottom-docked strip holding the file transfer label. Because it is also one of the
            // idle rows, it is hidden in the connected view, and several handlers test its
            // visibility to resize the window only while idle.
            var statusPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
            };
            statusPanel.Controls.Add(_lblFileTransfer);

            _logFileText = _logger.FilePath != null
                ? Loc.F("diag.log.value", Path.GetFileName(_logger.FilePath))
                : Loc.T("diag.log.disabled");

            // Top-docked controls added later are docked first, so the visual order from the top
            // is header, connecting card, discover card, divider, manual card, settings and info.
            // The fill preview, added first, takes what is left.
            Controls.Add(_preview);
            Controls.Add(statusPanel);
            Controls.Add(infoPanel);
            Controls.Add(settingsPanelWrapper);
            Controls.Add(manualCardWrapper);
            Controls.Add(cardsDivider);
            Controls.Add(discoverCardWrapper);
            Controls.Add(connectingCard);
            Controls.Add(headerPanel);

            // Les panneaux centres (infos, etat, connexion) sont alignes dans une largeur commune
            // en ajustant leur padding gauche; la taille de la fenetre au repos en decoule.
            var idlePanels = new Control[] { discoverCardWrapper, manualCardWrapper, settingsPanelWrapper, infoPanel, statusPanel, connectingCard };
            _idleRows = idlePanels.Append(headerPanel).Append(cardsDivider).ToArray();
            // These panels are centered by enlarging their left padding. Their original paddings
            // are saved so each recomputation starts from the same base and offsets do not pile
            // up.
            var paddingCenteredPanels = new Control[] { infoPanel, statusPanel, connectingCard };
            var originalPadding = paddingCenteredPanels.ToDictionary(p => p, p => p.Padding);
            // Example: if the info panel prefers 300 px, 300 + 24 = 324 is below the floor, so the
            // shared width is 419. A panel preferring 300 px then gets (419 - 300) / 2 = 59 px of
            // extra left padding. The height is the sum of visible rows plus header, divider and
            // 16 px.
            _computeIdleContentSize = () =>
            {
                var visiblePanels = idlePanels.Where(p => p.Visible).ToArray();
                var visibleCenteredPanels = paddingCenteredPanels.Where(p => p.Visible).ToArray();
                // Paddings are restored before measuring so GetPreferredSize does not include an
                // offset from an earlier call.
                foreach (var panel in visibleCenteredPanels) panel.Padding = originalPadding[panel];

                // Only the info panel decides the shared width. When it is hidden, as while
                // connecting, the floor of 419 applies.
                var uniformWidth = Math.Max((infoPanel.Visible ? infoPanel.GetPreferredSize(new Size(int.MaxValue, int.MaxValue)).Width : 0) + IdleWidthSafetyMargin, IdleWidthFloor);
                foreach (var panel in visibleCenteredPanels)
                {
                    var original = originalPadding[panel];
                    var preferred = panel.GetPreferredSize(new Size(int.MaxValue, int.MaxValue)).Width;
                    var alignOffset = Math.Max(0, (uniformWidth - preferred) / 2);
                    panel.Padding = new Padding(original.Left + alignOffset, original.Top, original.Right, original.Bottom);
                }
                // Les wrappers Dock Top prennent la hauteur naturelle de la carte qu'ils contiennent.
                discoverCardWrapper.Height = discoverCard.Height;
                manualCardWrapper.Height = manualCard.Height;
                settingsPanelWrapper.Height = settingsPanel.Height;
                // The header and divider are not in idlePanels, so their heights are added
                // separately, and only when they are visible.
                var headerHeight = headerPanel.Visible ? headerPanel.Height : 0;
                var dividerHeight = cardsDivider.Visible ? cardsDivider.Height : 0;
                return new Size(uniformWidth, visiblePanels.Sum(p => p.Height) + headerHeight + dividerHeight + IdleHeightSafetyMargin);
            };

            // Shows either the connecting card or the idle cards, runs or stops the spinner, and
            // recomputes the window size only while the status strip is visible, which means only
            // outside the connected view.
            _refreshConnectingPresentation = () =>
            {
                connectingCard.Visible = _connectingUiActive;
                // En mode connexion, seules la carte de connexion et la barre d'etat restent visibles.
                foreach (var panel in new Control[] { discoverCardWrapper, manualCardWrapper, cardsDivider, settingsPanelWrapper, infoPanel })
                {
                    panel.Visible = !_connectingUiActive;
                }
                if (_connectingUiActive)
                {
                    connectingSpinner.StartSpinning();
                }
                else
                {
                    connectingSpinner.StopSpinning();
                }
                if (statusPanel.Visible)
                {
                    ClientSize = _computeIdleContentSize();
                }
            };
            // A status change can rewrap a label to a new height, so the idle window size is
            // recomputed whenever one of these labels changes text or visibility.
            EventHandler recomputeOnTextChange = (_, _) =>
            {
                if (statusPanel.Visible)
                {
                    ClientSize = _computeIdleContentSize();
                }
            };
            foreach (var label in new[] { _lblStatus, _lblControlStatus, _lblPairingStatus, _lblFileTransfer })
            {
                label.TextChanged += recomputeOnTextChange;
                label.VisibleChanged += recomputeOnTextChange;
            }

            // The step labels and hint get their colours again after Theme.ApplyDark, so the
            // values set here replace whatever that call gave them.
            Theme.ApplyDark(this);
            _lblStep1.ForeColor = Theme.Accent;
            _lblStep2.ForeColor = Theme.Accent;
            _lblWifiHint.ForeColor = Theme.Muted;
            Theme.StyleBlueButton(_btnDiscover);
            // The large padding is set before the centering pass below, so the measured width of
            // the discover button includes it.
            _btnDiscover.Padding = new Padding(40, 13, 40, 13);
            Theme.StyleSecondaryButton(_btnConnect);
            Theme.StyleSecondaryButton(_btnDisconnect);
            Theme.StyleSecondaryButton(_btnToggleDiagnostics);
            Theme.StyleSecondaryButton(_btnDisconnectOverlay);
            Theme.StyleSecondaryButton(_btnBrowseOverlay);
            Theme.StyleSecondaryButton(cancelButton);
            // Texte fixe centre: on leve les contraintes qui tirent a gauche dans le FlowLayoutPanel.
            var centeredFixedControls = new Control[] { _lblWifiHint, _chkTooltips, _btnToggleDiagnostics };
            {
                int widestCentered = centeredFixedControls.Max(c => c.GetPreferredSize(new Size(int.MaxValue, int.MaxValue)).Width);
                foreach (var ctl in centeredFixedControls)
                {
                    int preferred = ctl.GetPreferredSize(new Size(int.MaxValue, int.MaxValue)).Width;
                    int offset = Math.Max(0, (widestCentered - preferred) / 2);
                    ctl.Margin = new Padding(offset, ctl.Margin.Top, 0, ctl.Margin.Bottom);
                }
            }
            // Chaque ligne des cartes est centree dans la largeur interne de la carte (347px).
            foreach (var sectionRow in new[] { new Control[] { manualHeaderRow, hostRow, manualButtonsRow }, new Control[] { discoverHeaderRow, discoverCaption, _btnDiscover, _cmbDiscovered }, new Control[] { qualityRow, _chkMuted } })
            {
                foreach (var ctl in sectionRow)
                {
                    int preferred = ctl.GetPreferredSize(new Size(int.MaxValue, int.MaxValue)).Width;
                    int offset = Math.Max(0, (IdleCardInnerWidth - preferred) / 2);
                    ctl.Margin = new Padding(offset, ctl.Margin.Top, 0, ctl.Margin.Bottom);
                }
            }
            // One small font is shared by the four status labels.
            var labelFont = new Font("Segoe UI", 7.5f);
            foreach (var label in new[] { _lblStatus, _lblControlStatus, _lblPairingStatus, _lblFileTransfer })
            {
                label.ForeColor = Theme.Muted;
                label.Font = labelFont;
            }
            // Children of painted cards take the card's fill colour, so their rectangles do not
            // show the form background over the rounded shape.
            foreach (var ctl in new Control[] { discoverHeaderRow, discoverIcon, discoverCaption, _lblStep1 }) ctl.BackColor = Theme.Panel;
            foreach (var ctl in new Control[] { spinnerRow, connectingTitle, statusLabels, cancelRow, _lblStatus, _lblControlStatus, _lblPairingStatus }) ctl.BackColor = Theme.Panel;
            foreach (var ctl in new Control[] { manualHeaderRow, manualIcon, _lblStep2, hostRow, manualButtonsRow, qualityRow, qualityLabel }) ctl.BackColor = Theme.Panel2;
            foreach (Control child in hostRow.Controls)
                if (child is Label) child.BackColor = Theme.Panel2;
            _chkMuted.BackColor = Theme.Panel2;
            _connectedTopBar.BackColor = Theme.Panel;
            // Connected bar contents: logo, a status dot, the connected text and host:port.
            // Nothing is drawn within 10 px of the browse button. The address is read from the
            // text boxes at paint time.
            _connectedTopBar.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var font = _connectedTopBar.Font;
                // Rien n'est dessine au-dela des boutons de la barre.
                int disconnectLeft = _btnBrowseOverlay.Left - 10;
                // Below 40 px there is no room for the logo, so the bar is left blank apart from
                // its buttons.
                if (disconnectLeft < 40) return; // trop etroit pour rendre logo + statut + valeur
                var logoRect = new RectangleF(12, (_connectedTopBar.Height - 16) / 2f, 20, 16);
                Theme.DrawChainLogo(g, logoRect, Theme.Blue);
                const float statusDotSize = 8f;
                var dotX = logoRect.Right + 10f;
                var dotY = (_connectedTopBar.Height - statusDotSize) / 2f;
                using (var dotBrush = new SolidBrush(Theme.Accent2))
                    g.FillEllipse(dotBrush, dotX, dotY, statusDotSize, statusDotSize);
                var statusText = Loc.T("conn.connected");
                var statusSize = TextRenderer.MeasureText(statusText, font);
                var statusTextRect = new Rectangle((int)(dotX + statusDotSize + 8), (_connectedTopBar.Height - statusSize.Height) / 2, statusSize.Width, statusSize.Height);
                // N'affiche pas "Connecte" s'il empiete sur le bouton de deconnexion.
                if (statusTextRect.Right <= disconnectLeft)
                    TextRenderer.DrawText(g, statusText, font, statusTextRect, Theme.Text, TextFormatFlags.Left);
                // Valeur IP:port apres le statut, masquee si la place manque.
                int valueStartX = statusTextRect.Right + 14;
                // Room left for host:port after the status text. It is drawn only when more than
                // 30 px remain, and EndEllipsis cuts it to fit.
                int valueWidth = disconnectLeft - valueStartX;
                if (valueWidth > 30)
                {
                    var value = _txtHost.Text.Trim() + ":" + _txtPort.Text.Trim();
                    var valueRect = new Rectangle(valueStartX, 0, valueWidth, _connectedTopBar.Height);
                    TextRenderer.DrawText(g, value, font, valueRect, Theme.Muted, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
            };
            _btnDisconnectOverlay.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _connectedTopBar.Controls.Add(_btnDisconnectOverlay);
            _connectedTopBar.Controls.Add(_btnBrowseOverlay);
            Controls.Add(_connectedTopBar);
            // Moving the bar to the last index makes it dock above the header. PerformLayout runs
            // first so the bar's ClientSize.Width is final before the buttons are placed:
            // disconnect 12 px from the right, browse 8 px to its left.
            Controls.SetChildIndex(_connectedTopBar, Controls.Count - 1);
            PerformLayout();
            _btnDisconnectOverlay.Location = new Point(_connectedTopBar.ClientSize.Width - _btnDisconnectOverlay.Width - 12,
                Math.Max(0, (_connectedTopBar.Height - _btnDisconnectOverlay.Height) / 2));
            _btnBrowseOverlay.Location = new Point(_btnDisconnectOverlay.Left - _btnBrowseOverlay.Width - 8, _btnDisconnectOverlay.Top);

            // Language picker: the language code is the storage key; "auto" is represented by a
            // null Value. Changing it requires a restart, the UI text is not reloaded live.
            _cmbLanguage.Items.Add(new LanguageItem(null));
            foreach (var lang in LanguageInfo.All) _cmbLanguage.Items.Add(new LanguageItem(lang));
            _cmbLanguage.SelectedItem = string.IsNullOrEmpty(_settings.Language)
                ? _cmbLanguage.Items[0]
                : _cmbLanguage.Items.Cast<LanguageItem>().FirstOrDefault(i => i.Value.HasValue && LanguageInfo.Code(i.Value.Value) == _settings.Language) ?? _cmbLanguage.Items[0];

            _toolTip.BackColor = Theme.Panel2;
            _toolTip.ForeColor = Theme.Text;
            _toolTip.SetToolTip(_btnDiscover, Loc.T("tt.discover"));
            _toolTip.SetToolTip(_txtHost, Loc.T("tt.host"));
            _toolTip.SetToolTip(_txtPort, Loc.T("tt.port"));
            _toolTip.SetToolTip(_btnConnect, Loc.T("tt.connect"));
            _toolTip.SetToolTip(_btnDisconnect, Loc.T("tt.disconnect"));
            _toolTip.SetToolTip(_btnBrowseOverlay, Loc.T("tt.browse"));
            _toolTip.SetToolTip(_trkQuality, Loc.T("tt.quality"));
            _toolTip.SetToolTip(_btnToggleDiagnostics, Loc.T("tt.diagnostic"));
            _toolTip.SetToolTip(_cmbLanguage, Loc.T("tt.language"));
            _btnToggleDiagnostics.Click += (_, _) => WriteDiagnosticReport();
            // The saved level is clamped to the slider range, in case the stored value is outside
            // it.
            _trkQuality.Value = Math.Clamp(_settings.QualityLevel, _trkQuality.Minimum, _trkQuality.Maximum);
            _chkTooltips.Checked = _settings.TooltipsEnabled;
            _toolTip.Active = _chkTooltips.Checked;
            // Switching tooltips takes effect immediately and is saved at once.
            _chkTooltips.CheckedChanged += (_, _) =>
            {
                _toolTip.Active = _chkTooltips.Checked;
                _settings.TooltipsEnabled = _chkTooltips.Checked;
                _settings.Save();
            };
            // Automatic is stored as an empty code. Picking the language already saved does
            // nothing. The code is saved before the prompt, so the choice persists even if the
            // user declines the restart.
            _cmbLanguage.SelectedIndexChanged += (_, _) =>
            {
                if (_cmbLanguage.SelectedItem is not LanguageItem item) return;
                var code = item.Value is { } lang ? LanguageInfo.Code(lang) : "";
                if (code == _settings.Language) return;
                _settings.Language = code;
                _settings.Save();
                // A Yes answer starts a new copy of the entry assembly and then exits. Any failure
                // to start the copy is ignored and the exit still happens.
                if (MessageBox.Show(this, Loc.T("lang.restartPrompt"), Loc.T("lang.restartTitle"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // Relance l'application pour que la nouvelle langue prenne effet, puis ferme.
                    try { var exePath = System.Reflection.Assembly.GetEntryAssembly()?.Location; if (exePath != null) Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true }); } catch { }
                    Application.Exit();
                }
            };

            _btnConnect.Click += (_, _) => DoConnect();
            _btnDisconnect.Click += (_, _) => DisconnectByUser();
            _btnDisconnectOverlay.Click += (_, _) => DisconnectByUser();
            _btnBrowseOverlay.Click += (_, _) => OpenRemoteFileBrowser();
            cancelButton.Click += (_, _) => DisconnectByUser();
            // Escape disconnects only while the disconnect button is enabled, which is from
            // DoConnect until DoDisconnect. This handler is attached before the key-forwarding
            // handler.
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape && _btnDisconnect.Enabled)
                {
                    e.Handled = true;
                    DisconnectByUser();
                }
            };
            // Mute is applied to the playback object directly and is not saved in the settings.
            _chkMuted.CheckedChanged += (_, _) => _audioPlayback.Muted = _chkMuted.Checked;
            // Discovery runs asynchronously on the UI thread, so the window stays responsive
            // during the two-second wait.
            _btnDiscover.Click += async (_, _) => await DoDiscoverAsync();
            // Choosing a discovered server only fills the host and port boxes; connecting still
            // needs the connect button.
            _cmbDiscovered.SelectedIndexChanged += (_, _) =>
            {
                if (_cmbDiscovered.SelectedItem is DiscoveredServer s)
                {
                    _txtHost.Text = s.Address.ToString();
                    _txtPort.Text = s.VideoPort.ToString();
                }
            };
            // Debounce: limits the slider change to a single settings message instead of one per
            // tick while the user is dragging.
            _settingsDebounceTimer.Tick += (_, _) =>
            {
                _settingsDebounceTimer.Stop();
                SendCurrentSettings();
            };
            // Each slider change saves the level and restarts the 400 ms debounce. Dragging
            // through five values in 300 ms therefore sends one settings message, 400 ms after the
            // last value.
            _trkQuality.ValueChanged += (_, _) =>
            {
                _settings.QualityLevel = _trkQuality.Value;
                _settings.Save();
                _settingsDebounceTimer.Stop();
                _settingsDebounceTimer.Start();
            };
            // Label updates are sent to the UI thread with BeginInvoke, while the log entry is
            // written on the thread that raised the event.
            _client.StatusChanged += (_, status) =>
            {
                BeginInvoke(new Action(() =>
                {
                    // A lost connection shows a reconnecting text. The warning box appears only
                    // for the first loss since the last Connected or user disconnect.
                    if (status.Kind == ConnectionStatusKind.ConnectionLost)
                    {
                        _lblStatus.Text = Loc.T("status.reconnecting");
                        if (!_videoConnectionLostNotified)
                        {
                            _videoConnectionLostNotified = true;
                            MessageBox.Show(this,
                                Loc.F("msg.connectionLost", status.ErrorMessage ?? "-"),
                                Loc.T("msgTitle"),
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    else
                    {
                        // A user disconnect brings back the initial text; every other state is
                        // shown through FormatConnectionStatus.
                        _lblStatus.Text = status.Kind == ConnectionStatusKind.UserDisconnected
                            ? Loc.T("status.initial")
                            : Loc.F("status.value", FormatConnectionStatus(status));
                        if (status.Kind is ConnectionStatusKind.UserDisconnected or ConnectionStatusKind.Connected)
                            _videoConnectionLostNotified = false;
                    }
                    _lblStatus.Visible = true;
                }));
                _logger.LogEvent($"video: {status.Kind}" + (status.ErrorMessage != null ? $" ({status.ErrorMessage})" : ""));
            };
            _client.MessageReceived += OnMessageReceived;
            // Audio messages are handled directly on the thread that raised them. The format
            // message chooses IEEE float or integer PCM with the server's rate, bit depth and
            // channels, and each later frame is queued for playback.
            _audioClient.MessageReceived += (_, info) =>
            {
                switch (info.Type)
                {
                    case MessageType.AudioFormatInfo:
                        var fmt = AudioFormatInfo.FromBytes(info.Payload);
                        var waveFormat = fmt.IsIeeeFloat
                            ? NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(fmt.SampleRate, fmt.Channels)
                            : new NAudio.Wave.WaveFormat(fmt.SampleRate, fmt.BitsPerSample, fmt.Channels);
                        _audioPlayback.Configure(waveFormat);
                        break;
                    case MessageType.AudioFrame:
                        _audioPlayback.AddChunk(info.Payload);
                        break;
                }
            };
            // Same label and one-time warning logic as the video channel, applied to the control
            // channel.
            _control.StatusChanged += (_, status) =>
            {
                BeginInvoke(new Action(() =>
                {
                    if (status.Kind == ConnectionStatusKind.ConnectionLost)
                    {
                        _lblControlStatus.Text = Loc.T("control.reconnecting");
                        if (!_controlConnectionLostNotified)
                        {
                            _controlConnectionLostNotified = true;
                            MessageBox.Show(this,
                                Loc.F("msg.connectionLost", status.ErrorMessage ?? "-"),
                                Loc.T("msgTitle"),
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    else
                    {
                        _lblControlStatus.Text = status.Kind == ConnectionStatusKind.UserDisconnected
                            ? Loc.T("control.initial")
                            : Loc.F("control.value", FormatConnectionStatus(status));
                        if (status.Kind is ConnectionStatusKind.UserDisconnected or ConnectionStatusKind.Connected)
                            _controlConnectionLostNotified = false;
                    }
                    _lblControlStatus.Visible = true;
                }));
                _logger.LogEvent($"controle: {status.Kind}" + (status.ErrorMessage != null ? $" ({status.ErrorMessage})" : ""));
                // Le handshake d'appairage part des que le controle est connecte, avant tout autre
                // message de controle, sinon le serveur rejetterait ces messages comme non apparies.
                if (status.Kind == ConnectionStatusKind.Connected)
                {
                    _control.SendPairingHello(_identity.DeviceId, _currentServerKey, _identity.EffectiveDeviceName());
                }
            };
            // Pairing results may open dialogs and start channels, so they are handled on the UI
            // thread.
            _control.PairingResultReceived += (_, result) => BeginInvoke(new Action(() => OnPairingResult(result)));
            // Round-trip time of the latest pong. It shows up in the statistics text at the next
            // timer tick.
            _control.PongReceived += (_, rttMs) => _lastPingMs = rttMs;
            // A cursor shape from the server becomes the preview's cursor. The handle check
            // prevents BeginInvoke from running before the window exists or after it is gone.
            _control.CursorShapeReceived += (_, kind) =>
            {
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(() => _preview.Cursor = MapCursorKind(kind)));
            };
            // Text from the server is decoded as UTF-8, passed to the clipboard watcher, and then
            // placed on the clipboard. Any exception, for example from a clipboard held by another
            // process, is ignored.
            _control.TextReceived += (_, payload) => BeginInvoke(new Action(() =>
            {
                try
                {
                    var text = System.Text.Encoding.UTF8.GetString(payload);
                    _clipboardTextWatcher.NoteRemoteText(text);
                    Clipboard.SetText(text);
                }
                catch { }
            }));
            // Text the local watcher reports as copied is sent to the server as raw bytes.
            _clipboardTextWatcher.TextCopied += (_, bytes) => _control.SendTextSync(bytes);
            // While the server reports its custom picker as active, a left press on the preview
            // can start a local selection rectangle.
            _control.FilePickerCustomActiveReceived += (_, _) => BeginInvoke(new Action(() =>
            {
                _customPickerActive = true;
                _logger.LogEvent("LOCAL RECT picker active");
            }));
            // Picker inactive, reject and end each cancel the local rectangle and hide the
            // overlay; drag begin only logs the confirmed origin.
            _control.FilePickerCustomInactiveReceived += (_, _) => BeginInvoke(new Action(() =>
            {
                _customPickerActive = false;
                _selectionLocalCandidate = false;
                _selectionLocalVisible = false;
                _selectionOverlay?.Hide();
                _logger.LogEvent("LOCAL RECT picker inactive");
            }));
            _control.FileSelectionDragBeginReceived += (_, origin) => BeginInvoke(new Action(() =>
            {
                _logger.LogEvent($"LOCAL RECT confirm x={origin.NormX:0.000} y={origin.NormY:0.000}");
            }));
            _control.FileSelectionDragRejectReceived += (_, _) => BeginInvoke(new Action(() =>
            {
                _selectionLocalCandidate = false;
                _selectionLocalVisible = false;
                _selectionOverlay?.Hide();
                _logger.LogEvent("LOCAL RECT reject");
            }));
            _control.FileSelectionDragEndReceived += (_, _) => BeginInvoke(new Action(() =>
            {
                _selectionLocalCandidate = false;
                _selectionLocalVisible = false;
                _selectionOverlay?.Hide();
                _logger.LogEvent("LOCAL RECT end");
            }));
            // List responses go to the remote browser if one is open; otherwise they are dropped.
            _control.FilePullListResponseReceived += (_, response) => BeginInvoke(new Action(() =>
            {
                _remoteBrowser?.ApplyListResponse(response);
            }));
            _control.FilePullStatusReceived += (_, status) => BeginInvoke(new Action(() => OnFilePullStatus(status)));

            // These handlers turn pointer activity on the preview into normalized control
            // messages.
            _preview.MouseMove += OnPreviewMouseMove;
            _preview.MouseDown += OnPreviewMouseDown;
            _preview.MouseUp += OnPreviewMouseUp;
            _preview.MouseWheel += OnPreviewMouseWheel;
            // Un clic sur l'apercu lui donne le focus clavier.
            _preview.Click += (_, _) => _preview.Focus();
            _preview.AllowDrop = true;
            // Drops are accepted only once a pairing key exists and the data holds a file list,
            // because sending needs the key.
            _preview.DragEnter += (_, e) =>
            {
                var canDrop = _currentServerKey != null && e.Data?.GetDataPresent(DataFormats.FileDrop) == true;
                e.Effect = canDrop ? DragDropEffects.Copy : DragDropEffects.None;
            };
            _preview.DragDrop += (_, e) => OnFileDropped(e);
            // Forwards keys to the server unless a local text box or combo box has focus. Ctrl+V
            // with files on the clipboard becomes a file send; text keys wait for KeyPress; all
            // other keys are sent as raw key-down codes.
            KeyDown += (_, e) =>
            {
                if (IsLocalInputFocused()) return;
                if (e.KeyCode == Keys.V && e.Control && _currentServerKey != null && Clipboard.ContainsFileDropList())
                {
                    // Fichiers copies sur ce poste: on les envoie au serveur au lieu de transmettre
                    // le Ctrl+V, dont le relachement de V est aussi supprime.
                    e.Handled = true;
                    _suppressNextVUp = true;
                    var files = Clipboard.GetFileDropList();
                    // Paths that no longer exist are dropped. If none remain, Ctrl+V is still
                    // swallowed and nothing is sent.
                    if (files != null && files.Count > 0)
                    {
                        var localPaths = files.Cast<string>().Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
                        if (localPaths.Count > 0)
                        {
                            // Clic simule a la derniere position connue de la souris sur l'apercu.
                            if (_lastMouseNormX is float normX && _lastMouseNormY is float normY)
                            {
                                _control.SendMouseButton(MouseButtonKind.Left, true, normX, normY);
                                _control.SendMouseButton(MouseButtonKind.Left, false, normX, normY);
                            }
                            EnqueueFilesToSend(localPaths);
                        }
                    }
                    return;
                }
                // Ctrl+Alt counts as no control combination, so AltGr characters still go through
                // KeyPress. Ctrl+C is sent as a raw key, while A alone or AltGr+E is deferred.
                var isTextCandidate = IsTextCandidateKey(e.KeyCode);
                var hasControlCombo = e.Control && !e.Alt;
                if (isTextCandidate && !hasControlCombo)
                {
                    // La touche texte passe par KeyPress; son appui n'est pas envoye tel quel.
                    _deferredKeys.Add(e.KeyCode);
                    e.Handled = true;
                    return;
                }

                _control.SendKey((int)e.KeyCode, true);
                e.Handled = true;
            };
            // Printable characters, after keyboard layout and modifiers are applied, reach the
            // server as text. Control characters such as Backspace are left to the raw key path.
            KeyPress += (_, e) =>
            {
                if (IsLocalInputFocused()) return;
                if (!char.IsControl(e.KeyChar))
                {
                    _control.SendText(e.KeyChar.ToString());
                    e.Handled = true;
                }
            };
            // Releases go to the server only for keys whose press was sent raw. Deferred text keys
            // and the suppressed V release stop here.
            KeyUp += (_, e) =>
            {
                if (IsLocalInputFocused()) return;
                if (e.KeyCode == Keys.V && _suppressNextVUp)
                {
                    _suppressNextVUp = false;
                    e.Handled = true;
                    return;
                }

                if (_deferredKeys.Remove(e.KeyCode))
                {
                    e.Handled = true;
                    return;
                }

                _control.SendKey((int)e.KeyCode, false);
                e.Handled = true;
            };
            // A key released while the window is inactive never produces KeyUp, so the deferred
            // set is emptied here instead.
            Deactivate += (_, _) => _deferredKeys.Clear();

            // Builds the one-second statistics. FPS is the frame count since the last tick, and
            // the averages divide the sums by their sample counts. CPU use is CPU time over
            // elapsed time and cores: 500 ms of CPU over 1000 ms on 4 cores gives 500 / (4 × 1000)
            // × 100 = 12.5 %.
            _refreshTimer.Tick += (_, _) =>
            {
                _lastFps = _framesThisSecond;
                _framesThisSecond = 0;
                var timingPart = _timingSamples > 0
                    ? Loc.F("stats.decodeTiming",
                        $"{_mfMsSum / _timingSamples:0.0}", $"{_mfMsMax:0.0}",
                        $"{_convertMsSum / _timingSamples:0.0}", $"{_convertMsMax:0.0}")
                    : "";
                var renderPart = _renderSamples > 0
                    ? Loc.F("stats.renderTiming",
                        $"{_renderMsSum / _renderSamples:0.0}", $"{_renderMsMax:0.0}")
                    : "";
                // Refresh is needed so TotalProcessorTime and WorkingSet64 are read again instead
                // of returning cached values.
                _process.Refresh();
                var now = DateTime.UtcNow;
                var cpu = _process.TotalProcessorTime;
                var cpuElapsedMs = (now - _lastCpuSampleAt).TotalMilliseconds;
                var cpuPercent = cpuElapsedMs > 0
                    ? (cpu - _lastCpuTime).TotalMilliseconds / (Environment.ProcessorCount * cpuElapsedMs) * 100.0
                    : 0.0;
                var memoryMb = _process.WorkingSet64 / 1024.0 / 1024.0;
                _lastCpuTime = cpu;
                _lastCpuSampleAt = now;
                var pingPart = _lastPingMs >= 0 ? Loc.F("stats.pingTiming", $"{_lastPingMs:0}") : "";
                var mainPart = Loc.F("stats.main",
                    _messagesReceived, _lastFps, $"{_bytesReceived / 1024.0 / 1024.0:0.0}", _sequenceGaps);
                var latencyPart = Loc.F("stats.latency", $"{_lastLatencyMs:0}");
                var resourcePart = Loc.F("stats.cpuMem", $"{cpuPercent:0.0}", $"{memoryMb:0.0}");
                _statsText = $"{mainPart}{timingPart}{renderPart}{latencyPart}{pingPart}{resourcePart}";
                _logger.LogEvent($"perf: cpu={cpuPercent:0.0}% mem={memoryMb:0.0}Mo fps={_lastFps}");
                // One ping per tick, so the round-trip time shown is never more than about a
                // second old.
                _control.SendPing();
                // The accumulators are cleared only after the text is built, so each tick reports
                // only its own second.
                _mfMsSum = 0;
                _mfMsMax = 0;
                _convertMsSum = 0;
                _convertMsMax = 0;
                _timingSamples = 0;
                _renderMsSum = 0;
                _renderMsMax = 0;
                _renderSamples = 0;
            };
            _refreshTimer.Start();
            _logger.LogEvent($"session demarree ({BuildTag})");
            Diagnostics.StartupLog.Mark("ClientForm ctor: fin (fenetre prete, en attente de l'evenement Load)");

            // The window size is computed once the window exists. The capture exclusion is applied
            // in test mode, the decoding runtime is started, and the presenter is bound to the
            // preview handle, with at least 1 × 1 pixels because the preview is hidden and may
            // have no size.
            Load += (_, _) =>
            {
                Diagnostics.StartupLog.Mark("evenement Load: debut");
                ClientSize = _computeIdleContentSize();
                // Test mode only: the window is excluded from screen capture from its first paint.
                if (TestOnlySettings.ExcludeFromCapture())
                {
                    WindowCaptureExclusion.SetExcluded(Handle, true);
                }
                MediaFoundationRuntime.EnsureStarted();
                Diagnostics.StartupLog.Mark("evenement Load: apres MediaFoundationRuntime.EnsureStarted()");
                _presenter.Initialize(_preview.Handle, Math.Max(1, _preview.ClientSize.Width), Math.Max(1, _preview.ClientSize.Height));
                Diagnostics.StartupLog.Mark("evenement Load: fin (apres _presenter.Initialize - D3D11)");
            };
            // _shuttingDown is set first, so a RenderLatestFrame call already queued returns
            // before touching the presenter disposed below.
            FormClosing += (_, _) =>
            {
                _shuttingDown = true;
                _logger.LogEvent("session terminee");
                _refreshTimer.Stop();
                _settingsDebounceTimer.Stop();
                _client.Dispose();
                _presenter.Dispose();
                _audioClient.Dispose();
                _audioPlayback.Dispose();
                _clipboardTextWatcher.Dispose();
                _control.Dispose();
                _filePull?.Dispose();
                _decoder?.Dispose();
                _pendingFrame?.Dispose();
                _selectionOverlay?.Dispose();
                _logger.Dispose();
                MediaFoundationRuntime.Shutdown();
            };
        }

        /// <summary>
        /// A missing or unreadable icon file leaves the default icon.
        /// </summary>
        private void TrySetIcon()
        {
            try { Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "stagelink.ico")); }
            catch { }
        }

        /// <summary>
        /// Maps each status kind to a localized text. Kinds not listed give an empty string.
        /// </summary>
        private static string FormatConnectionStatus(ConnectionStatusEvent status) => status.Kind switch
        {
            ConnectionStatusKind.UserDisconnected => Loc.T("conn.userDisconnected"),
            ConnectionStatusKind.Connecting => Loc.F("conn.connecting", status.Host, status.Port),
            ConnectionStatusKind.Connected => Loc.T("conn.connected"),
            ConnectionStatusKind.ConnectionLost => Loc.F("conn.lost", status.ErrorMessage, $"{status.RetrySeconds:0}"),
            ConnectionStatusKind.ClosedByServer => Loc.T("conn.closedByServer"),
            _ => "",
        };

        /// <summary>
        /// Writes the labels and the hidden decoder, statistics and log texts to diag.txt in the
        /// data directory, replacing any earlier report. Success or failure is shown in a message
        /// box.
        /// </summary>
        private void WriteDiagnosticReport()
        {
            try
            {
                var path = System.IO.Path.Combine(AppDataPaths.DataDirectory, "diag.txt");
                var content = string.Join(System.Environment.NewLine,
                    $"StageLink Client [{BuildTag}] - {System.DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                    "",
                    _lblStatus.Text,
                    _lblControlStatus.Text,
                    _lblPairingStatus.Text,
                    "",
                    _decoderStatusText,
                    _statsText,
                    _logFileText);
                System.IO.File.WriteAllText(path, content);
                System.Windows.Forms.MessageBox.Show(this, Loc.F("msg.diagnosticSaved", path), Loc.T("msgTitle"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(this, Loc.F("msg.diagnosticSaveFailed", ex.Message), Loc.T("msgTitle"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// True for the loopback names and addresses, or when the text exactly matches an IPv4
        /// unicast address on an interface that is up. IPv6 is recognised only as "::1", and any
        /// enumeration error gives false.
        /// </summary>
        private static bool IsLikelyThisMachine(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return false;
            if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1" || host == "::1") return true;
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                        if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && addr.Address.ToString() == host) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Disables the button while a two-second broadcast search runs, treats an exception as
        /// finding nothing, and fills the combo box. Selecting the first server then copies its
        /// address into the boxes through the combo's change handler.
        /// </summary>
        private async Task DoDiscoverAsync()
        {
            _btnDiscover.Enabled = false;
            _btnDiscover.Text = Loc.T("btn.discovering");
            _cmbDiscovered.Items.Clear();
            _cmbDiscovered.Visible = false;
            _logger.LogEvent("recherche reseau: envoi de la requete UDP broadcast");
            List<DiscoveredServer> found;
            try
            {
                found = await DiscoveryClient.DiscoverAsync(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex)
            {
                _logger.LogEvent("recherche reseau: exception (" + ex.Message + ")");
                found = new List<DiscoveredServer>();
            }
            _btnDiscover.Enabled = true;
            _btnDiscover.Text = Loc.T("btn.discover");
            _logger.LogEvent($"recherche reseau: {found.Count} serveur(s) trouve(s)");
            if (found.Count == 0)
            {
                MessageBox.Show(this,
                    Loc.T("msg.noServerFound"),
                    Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            foreach (var s in found) _cmbDiscovered.Items.Add(s);
            _cmbDiscovered.Visible = true;
            _cmbDiscovered.SelectedIndex = 0;
        }

        /// <summary>
        /// Validates the fields, asks for confirmation when the host looks like this machine,
        /// resets per-session counters and the decoder, looks up a stored key, and switches to the
        /// connecting card. Only the control channel is opened here; video, audio and file pull
        /// wait for an approved pairing.
        /// </summary>
        private void DoConnect()
        {
            if (!int.TryParse(_txtPort.Text, out var port))
            {
                MessageBox.Show(this, Loc.T("msg.invalidPort"), Loc.T("msgTitle"));
                return;
            }
            var host = _txtHost.Text.Trim();
            // Only literal IP addresses pass; host names are rejected here.
            if (!System.Net.IPAddress.TryParse(host, out _))
            {
                MessageBox.Show(this, Loc.T("msg.invalidHost"), Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var sameMachine = IsLikelyThisMachine(host);
            if (sameMachine)
            {
                // Se connecter a sa propre machine cree une boucle ecran -> encodage -> affichage:
                // on demande confirmation.
                if (MessageBox.Show(this,
                    Loc.T("msg.sameMachineWarning"),
                    Loc.T("msgTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }
            // La fenetre est exclue de la capture d'ecran en boucle locale ou en mode test.
            WindowCaptureExclusion.SetExcluded(Handle, sameMachine || TestOnlySettings.ExcludeFromCapture());
            _messagesReceived = 0;
            _bytesReceived = 0;
            _sequenceGaps = 0;
            _lastSequence = null;
            _decoder?.Dispose();
            _decoder = null;
            _decoderStatusText = Loc.T("decoder.waiting");
            _pendingServerKey = host + ":" + port;
            // A stored key for this host and port is sent with the pairing hello. Without one the
            // key stays null until the server approves and supplies a key.
            _currentServerKey = _pairedServers.TryGetKey(_pendingServerKey, out var existingKey) ? existingKey : null;
            _lblPairingStatus.Text = Loc.T("pairing.inProgress");
            var (maxFps, maxBitrate) = QualityPreset.Resolve(_trkQuality.Value);
            _logger.LogEvent($"connexion demandee vers {host}:{port} (qualite niveau {_trkQuality.Value}, plafond {maxFps} fps / {maxBitrate / 1000.0:0.0} Mbit/s)");
            _connectingUiActive = true;
            _refreshConnectingPresentation?.Invoke();
            // On efface la ligne d'erreur eventuelle d'une tentative precedente.
            _lblStatus.Visible = false;
            _lblControlStatus.Visible = false;
            _control.Connect(host, port + ControlPortOffset);
            _btnConnect.Enabled = false;
            _btnDisconnect.Enabled = true;
        }

        /// <summary>
        /// Approved opens the data channels and pushes the saved settings; a code request or an
        /// invalid code opens the code dialog; Denied disconnects after a message. Other statuses
        /// change nothing.
        /// </summary>
        private void OnPairingResult(PairingResult result)
        {
            switch (result.Status)
            {
                case PairingStatus.Approved:
                    // A key in the result means a new pairing: it becomes the current key and is
                    // saved under the pending host:port. Without one, the key found in DoConnect
                    // is kept.
                    if (result.KeyPresent)
                    {
                        _currentServerKey = result.Key;
                        _pairedServers.Save(_pendingServerKey!, result.Key!);
                        _logger.LogEvent("appairage: nouvel appareil approuve");
                    }
                    else
                    {
                        _logger.LogEvent("appairage: reconnexion approuvee");
                    }
                    _lblPairingStatus.Text = Loc.T("pairing.approved");
                    // The host and port are read again from the boxes. The file-pull listener is
                    // created only once per connection, because DoDisconnect nulls it.
                    if (int.TryParse(_txtPort.Text, out var videoPort))
                    {
                        _client.Connect(_txtHost.Text.Trim(), videoPort, _identity.DeviceId, _currentServerKey);
                        _audioClient.Connect(_txtHost.Text.Trim(), videoPort + AudioPortOffset, _identity.DeviceId, _currentServerKey);
                        _clipboardTextWatcher.Start();
                        if (_filePull == null)
                        {
                            _filePull = new FilePullListener(videoPort + FilePullPortOffset, _identity.DeviceId, _currentServerKey);
                            // The pulled-file callbacks arrive off the UI thread and are
                            // marshalled with BeginInvoke before touching labels, the batch list
                            // or the clipboard.
                            _filePull.FileReceived += (_, info) => BeginInvoke(new Action(() => OnFilePulled(info.ClipboardPath, info.BatchRemaining)));
                            _filePull.FileReceiveFailed += (_, info) => BeginInvoke(new Action(() =>
                            {
                                _lblFileTransfer.Text = Loc.F("filetransfer.pullFailed", info.Message);
                                _logger.LogEvent("transfert fichier: ECHEC reception depuis le serveur (" + info.Message + ")");
                                // Plus rien n'est attendu dans ce lot: on finalise ce qui a deja ete recu
                                // pour ne pas laisser le lot en attente indefiniment.
                                if (info.BatchRemaining == 0 && _pullBatch.Count > 0)
                                {
                                    FinalizePullBatch();
                                }
                            }));
                            _filePull.Start();
                        }
                    }
                    // Apres l'appairage on transmet aussitot les parametres memorises: sinon le
                    // serveur applique sa configuration par defaut jusqu'au prochain changement d'un
                    // slider.
                    SendCurrentSettings();
                    break;
                case PairingStatus.NeedsCode:
                    _lblPairingStatus.Text = Loc.T("pairing.needsCode");
                    PromptForPairingCode();
                    break;
                case PairingStatus.InvalidCode:
                    _lblPairingStatus.Text = Loc.T("pairing.invalidCode");
                    PromptForPairingCode(Loc.T("dialog.invalidCodeMessage"));
                    break;
                case PairingStatus.Denied:
                    _lblPairingStatus.Text = Loc.T("pairing.deniedShort");
                    MessageBox.Show(this, Loc.F("pairing.denied", result.Message), Loc.T("msgTitle"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DoDisconnect();
                    break;
            }
        }

        /// <summary>
        /// Closing the dialog, or entering a code whose length is not 6, ends the attempt with a
        /// full disconnect. An invalid-code reply opens the dialog again with an explanatory
        /// message.
        /// </summary>
        private void PromptForPairingCode(string? message = null)
        {
            using var dialog = new PairingCodeDialog(message);
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Code.Length != 6)
            {
                _lblPairingStatus.Text = Loc.T("pairing.cancelled");
                DoDisconnect();
                return;
            }
            // Le Hello a deja ete envoye a l'ouverture du controle; seul le code saisi est envoye ici.
            _control.SendPairingCodeSubmit(_identity.DeviceId, dialog.Code);
        }

        /// <summary>
        /// Returns to the idle view and stops every channel, the clipboard watcher and the file
        /// listener. It clears input and selection state, discards any waiting frame, blanks the
        /// preview and removes the decoder. It can run from a button, the cancel button, a denied
        /// pairing or a cancelled code dialog.
        /// </summary>
        private void DoDisconnect()
        {
            _connectingUiActive = false;
            _refreshConnectingPresentation?.Invoke();
            _client.Disconnect();
            _audioClient.Disconnect();
            _audioPlayback.Stop();
            _clipboardTextWatcher.Stop();
            _control.Disconnect();
            _deferredKeys.Clear();
            _filePull?.Dispose();
            _filePull = null;
            _customPickerActive = false;
            _selectionLocalCandidate = false;
            _selectionLocalVisible = false;
            _selectionOverlay?.Hide();
            _btnConnect.Enabled = true;
            _btnDisconnect.Enabled = false;
            // The remote browser is modal; closing it lets OpenRemoteFileBrowser reach its finally
            // block and dispose it.
            _remoteBrowser?.Close();
            WindowCaptureExclusion.SetExcluded(Handle, TestOnlySettings.ExcludeFromCapture());

            // Libère la dernière image décodée en attente de rendu pour qu'elle ne ressorte pas à
            // la connexion suivante.
            lock (_pendingFrameLock)
            {
                _pendingFrame?.Dispose();
                _pendingFrame = null;
            }
            _frameWidth = 0;
            _frameHeight = 0;
            _lastFormatWidth = -1;
            _lastFormatHeight = -1;
            // With the frame size zeroed just above, ComputeDisplayRect returns an empty
            // rectangle, so this Render call draws no image.
            if (_preview.ClientSize.Width > 0 && _preview.ClientSize.Height > 0)
            {
                // Rendu avec un rectangle vide pour effacer le dernier aperçu.
                var displayRect = ComputeDisplayRect(_frameWidth, _frameHeight, _preview.ClientSize.Width, _preview.ClientSize.Height);
                _presenter.Render(_preview.ClientSize.Width, _preview.ClientSize.Height, displayRect.X, displayRect.Y, displayRect.Width, displayRect.Height);
            }

            _decoder?.Dispose();
            _decoder = null;
            _decoderStatusText = Loc.T("decoder.waiting");
            ExitConnectedView();
            // The fallback size applies only when the idle-size closure does not exist.
            ClientSize = _computeIdleContentSize?.Invoke() ?? new Size(InitialWidth, InitialHeight);
        }

        /// <summary>
        /// Requires a pairing key. A drop inside the image also moves the server pointer there and
        /// clicks before the files are queued; a drop outside the image only queues them.
        /// </summary>
        private void OnFileDropped(DragEventArgs e)
        {
            if (_currentServerKey == null) return;
            if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
            // Positionne le pointeur cote serveur sous le depot et y simule un clic avant l'envoi
            // des fichiers.
            var previewPoint = _preview.PointToClient(new Point(e.X, e.Y));
            if (TryMapToNormalized(previewPoint, out var normX, out var normY))
            {
                _control.SendMouseMove(normX, normY);
                _control.SendMouseButton(MouseButtonKind.Left, true, normX, normY);
                _control.SendMouseButton(MouseButtonKind.Left, false, normX, normY);
            }
            EnqueueFilesToSend(paths.Where(p => File.Exists(p) || Directory.Exists(p)).ToList());
        }

        /// <summary>
        /// Single files are queued as they are, folders are expanded into their files, and the
        /// drain loop is started only if none is already running.
        /// </summary>
        private void EnqueueFilesToSend(IReadOnlyList<string> paths)
        {
            if (paths.Count == 0) return;
            // Dossier: parcourt recursivement et envoie chaque fichier avec son chemin relatif
            // conserve dans relativeName, afin que le serveur recree la meme arborescence.
            foreach (var p in paths)
            {
                if (Directory.Exists(p))
                    EnqueueFolderToSend(p);
                else
                    _outgoingFileQueue.Enqueue((p, null));
            }
            // The task is not awaited; the loop runs on the UI thread between awaits, and the flag
            // keeps a second loop from starting.
            if (!_processingOutgoingQueue) _ = ProcessOutgoingFileQueueAsync();
        }

        /// <summary>
        /// A folder named Photos that contains Trip\a.jpg produces "Photos/Trip/a.jpg". Separators
        /// are changed to '/' and the folder's own name is kept as the first segment.
        /// </summary>
        private void EnqueueFolderToSend(string folderPath)
        {
            var folderName = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrEmpty(folderName)) folderName = "dossier"; // racine peu probable, securite
            try
            {
                foreach (var file in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(folderPath, file).Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
                    _outgoingFileQueue.Enqueue((file, folderName + "/" + relative));
                }
            }
            catch (Exception ex)
            {
                // L'enumeration peut lever si un sous-dossier disparait pendant le parcours.
                _logger.LogEvent("transfert dossier: enumeration interrompue (" + folderPath + ") - " + ex.Message);
            }
        }

        /// <summary>
        /// Drains the queue one file at a time. batchRemaining is the count left after each
        /// dequeue, so three files are sent with 2, 1 and 0. Files added during the loop make it
        /// run longer.
        /// </summary>
        private async Task ProcessOutgoingFileQueueAsync()
        {
            _processingOutgoingQueue = true;
            try
            {
                while (_outgoingFileQueue.Count > 0)
                {
                    var (path, relativeName) = _outgoingFileQueue.Dequeue();
                    var batchRemaining = _outgoingFileQueue.Count;
                    await SendFileToRemoteAsync(path, relativeName, batchRemaining);
                }
            }
            finally
            {
                _processingOutgoingQueue = false;
                // Files skipped after a disconnect never clear the wait cursor themselves.
                System.Windows.Forms.Application.UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Suffix shown on the transfer label, e.g. " (3 queued)" in the current language, while
        /// files are still waiting.
        /// </summary>
        private string QueueSuffix() => _outgoingFileQueue.Count > 0
            ? " " + Loc.F("filetransfer.queued", _outgoingFileQueue.Count)
            : "";

        /// <summary>
        /// The key is read once at the start; if the session has no key or the port is not a
        /// number, the file is skipped without any message. Success, refusal and exceptions all end
        /// up on the transfer label and in the log.
        /// </summary>
        private async Task SendFileToRemoteAsync(string filePath, string? relativeName = null, int batchRemaining = 0)
        {
            var key = _currentServerKey;
            if (key == null) return;
            if (!int.TryParse(_txtPort.Text, out var port)) return;
            var fileName = Path.GetFileName(filePath);
            _lblFileTransfer.Visible = true;
            _lblFileTransfer.Text = Loc.F("filetransfer.sending", fileName, "0") + QueueSuffix();
            _logger.LogEvent($"transfert fichier: envoi demarre ({fileName}, {_outgoingFileQueue.Count} en attente derriere)");
            // The fraction from 0 to 1 is shown as a whole percentage, 0.42 becoming "42".
            // Progress<T> created on the UI thread posts each report back to it.
            var progress = new Progress<double>(fraction => _lblFileTransfer.Text = Loc.F("filetransfer.sending", fileName, $"{fraction * 100:0}") + QueueSuffix());
            // Curseur d'attente tant que la file d'envoi n'est pas vide.
            System.Windows.Forms.Application.UseWaitCursor = true;
            try
            {
                var (success, errorMessage) = await FileTransferClient.SendFileAsync(
                    _txtHost.Text.Trim(),
                    port + FileTransferPortOffset,
                    _identity.DeviceId,
                    key,
                    filePath,
                    progress,
                    relativeName: relativeName,
                    batchRemaining: batchRemaining);
                _lblFileTransfer.Text = (success
                    ? Loc.F("filetransfer.sent", fileName)
                    : Loc.F("filetransfer.sendFailed", fileName, errorMessage)) + QueueSuffix();
                _logger.LogEvent(success
                    ? "transfert fichier: envoi reussi (" + fileName + ")"
                    : $"transfert fichier: envoi refuse/echec ({fileName}, {errorMessage})");
            }
            catch (Exception ex)
            {
                _lblFileTransfer.Text = Loc.F("filetransfer.sendFailed", fileName, ex.Message) + QueueSuffix();
                _logger.LogEvent($"transfert fichier: exception ({fileName}, {ex.Message})");
            }
            finally
            {
                // The wait cursor is cleared only when no file is queued behind this one, so it
                // stays on for the whole batch.
                if (_outgoingFileQueue.Count == 0)
                    System.Windows.Forms.Application.UseWaitCursor = false;
            }
        }

        /// <summary>
        /// The connect log shows the bitrate divided by 1000 as Mbit/s, so Resolve gives kbit/s,
        /// and the multiplication sends bit/s: 8000 becomes 8,000,000.
        /// </summary>
        private void SendCurrentSettings()
        {
            var (fps, bitrate) = QualityPreset.Resolve(_trkQuality.Value);
            _control.SendSettingsChange(fps, bitrate * 1000);
        }

        /// <summary>
        /// Example: a 1920 × 1080 frame in an 800 × 600 preview is shown at (0, 75, 800, 450).
        /// Point (400, 300) maps to 0.5, 0.5. Point (400, 50) lies outside and returns false,
        /// unless clampToEdge is set, in which case Y becomes 0.
        /// </summary>
        private bool TryMapToNormalized(Point location, out float normX, out float normY, bool clampToEdge = false)
        {
            normX = normY = 0;
            if (_frameWidth <= 0 || _frameHeight <= 0 || _preview.ClientSize.Width <= 0 || _preview.ClientSize.Height <= 0)
                return false;
            var displayRect = ComputeDisplayRect(_frameWidth, _frameHeight, _preview.ClientSize.Width, _preview.ClientSize.Height);
            if (displayRect.Width <= 0 || displayRect.Height <= 0) return false;
            if (!clampToEdge && !displayRect.Contains(location)) return false;
            normX = Math.Clamp((float)(location.X - displayRect.X) / displayRect.Width, 0f, 1f);
            normY = Math.Clamp((float)(location.Y - displayRect.Y) / displayRect.Height, 0f, 1f);
            return true;
        }

        /// <summary>
        /// Fits the frame inside the box while keeping its aspect ratio. A 1080 × 1920 frame in an
        /// 800 × 600 box has aspect 0.5625, narrower than 1.333, so it gets width (int)(600 ×
        /// 0.5625) = 337, centered at X = 231. Any size of zero or less gives Rectangle.Empty.
        /// </summary>
        private static Rectangle ComputeDisplayRect(int frameWidth, int frameHeight, int boxWidth, int boxHeight)
        {
            if (frameWidth <= 0 || frameHeight <= 0 || boxWidth <= 0 || boxHeight <= 0) return Rectangle.Empty;
            var frameAspect = (float)frameWidth / frameHeight;
            var boxAspect = (float)boxWidth / boxHeight;
            if (frameAspect > boxAspect)
            {
                var displayHeight = (int)(boxWidth / frameAspect);
                var displayY = (boxHeight - displayHeight) / 2;
                return new Rectangle(0, displayY, boxWidth, displayHeight);
            }
            var displayWidth = (int)(boxHeight * frameAspect);
            var displayX = (boxWidth - displayWidth) / 2;
            return new Rectangle(displayX, 0, displayWidth, boxHeight);
        }

        // Conversion inverse de TryMapToNormalized: position normalisee 0-1 dans l'espace de l'image
        // vers la position correspondante dans l'apercu. Null si aucune image ou zone d'affichage nulle.
        private Point? NormalizedToPreviewPoint(float normX, float normY)
        {
            if (_frameWidth <= 0 || _frameHeight <= 0 || _preview.ClientSize.Width <= 0 || _preview.ClientSize.Height <= 0)
                return null;
            var displayRect = ComputeDisplayRect(_frameWidth, _frameHeight, _preview.ClientSize.Width, _preview.ClientSize.Height);
            if (displayRect.Width <= 0 || displayRect.Height <= 0) return null;
            // Positions are rounded to the nearest pixel after clamping, so 0.5 in a 450 px tall
            // image lands 225 px below its top.
            var x = displayRect.X + (int)Math.Round(Math.Clamp(normX, 0f, 1f) * displayRect.Width);
            var y = displayRect.Y + (int)Math.Round(Math.Clamp(normY, 0f, 1f) * displayRect.Height);
            return new Point(x, y);
        }

        /// <summary>
        /// Draws the overlay between the stored start point, converted to screen coordinates, and
        /// the current screen point, whichever way the mouse has moved. The overlay form is created
        /// on first use and shown only if it is hidden.
        /// </summary>
        private void UpdateSelectionOverlay(Point currentScreenPoint)
        {
            var anchor = NormalizedToPreviewPoint(_selectionStartNormX, _selectionStartNormY);
            if (anchor == null) return;
            var anchorScreen = _preview.PointToScreen(anchor.Value);
            var left = Math.Min(anchorScreen.X, currentScreenPoint.X);
            var top = Math.Min(anchorScreen.Y, currentScreenPoint.Y);
            var right = Math.Max(anchorScreen.X, currentScreenPoint.X);
            var bottom = Math.Max(anchorScreen.Y, currentScreenPoint.Y);
            _selectionOverlay ??= new SelectionRectangleOverlayForm();
            _selectionOverlay.SetScreenRect(Rectangle.FromLTRB(left, top, right, bottom));
            if (!_selectionOverlay.Visible) _selectionOverlay.Show();
        }

        /// <summary>
        /// The drag threshold uses half the system drag size on each axis; with a 4 × 4 drag size,
        /// a move of 3 pixels on either axis counts.
        /// </summary>
        private static bool ExceedsDragThreshold(Point from, Point to)
        {
            var drag = SystemInformation.DragSize;
            return Math.Abs(to.X - from.X) > drag.Width / 2 || Math.Abs(to.Y - from.Y) > drag.Height / 2;
        }

        /// <summary>
        /// Server cursor kinds not listed fall back to the default arrow.
        /// </summary>
        private static Cursor MapCursorKind(CursorKind kind) => kind switch
        {
            CursorKind.IBeam => Cursors.IBeam,
            CursorKind.Wait => Cursors.WaitCursor,
            CursorKind.Cross => Cursors.Cross,
            CursorKind.SizeNwse => Cursors.SizeNWSE,
            CursorKind.SizeNesw => Cursors.SizeNESW,
            CursorKind.SizeWe => Cursors.SizeWE,
            CursorKind.SizeNs => Cursors.SizeNS,
            CursorKind.SizeAll => Cursors.SizeAll,
            CursorKind.Hand => Cursors.Hand,
            CursorKind.No => Cursors.No,
            CursorKind.AppStarting => Cursors.AppStarting,
            CursorKind.Help => Cursors.Help,
            _ => Cursors.Default,
        };

        /// <summary>
        /// Left, right and middle reach the server; other buttons (X1, X2) are not sent.
        /// </summary>
        private static bool TryMapButton(MouseButtons button, out MouseButtonKind kind)
        {
            switch (button)
            {
                case MouseButtons.Left: kind = MouseButtonKind.Left; return true;
                case MouseButtons.Right: kind = MouseButtonKind.Right; return true;
                case MouseButtons.Middle: kind = MouseButtonKind.Middle; return true;
                default: kind = default; return false;
            }
        }

        /// <summary>
        /// Updates the local rectangle while a candidate drag is active, then sends the position.
        /// During a drag, positions outside the image are clamped to its edge so the server still
        /// receives movement.
        /// </summary>
        private void OnPreviewMouseMove(object? sender, MouseEventArgs e)
        {
            if (_selectionLocalCandidate && _dragButtonDown)
            {
                if (!_selectionLocalVisible && ExceedsDragThreshold(_selectionMouseDownPoint, e.Location))
                {
                    _selectionLocalVisible = true;
                    _logger.LogEvent("LOCAL RECT visible");
                }
                if (_selectionLocalVisible) UpdateSelectionOverlay(_preview.PointToScreen(e.Location));
            }
            if (TryMapToNormalized(e.Location, out var normX, out var normY, clampToEdge: _dragButtonDown))
            {
                _control.SendMouseMove(normX, normY);
                _lastMouseNormX = normX;
                _lastMouseNormY = normY;
                if (_dragButtonDown)
                    _logger.LogEvent($"STAGELINK_DRAGTRACE MOUSE_TX MOVE x={normX:0.000} y={normY:0.000} down={_dragButtonDown}");
            }
        }

        /// <summary>
        /// Presses are sent only inside the displayed image and only for left, right and middle. A
        /// left press captures the mouse for dragging only when the file listener exists, and it
        /// starts a local rectangle only while the server picker is active.
        /// </summary>
        private void OnPreviewMouseDown(object? sender, MouseEventArgs e)
        {
            if (TryMapToNormalized(e.Location, out var normX, out var normY) && TryMapButton(e.Button, out var kind))
            {
                _control.SendMouseButton(kind, true, normX, normY);
                if (e.Button == MouseButtons.Left)
                    _logger.LogEvent($"STAGELINK_DRAGTRACE MOUSE_TX DOWN x={normX:0.000} y={normY:0.000} btn={e.Button}");
                if (kind == MouseButtonKind.Left && _filePull != null)
                {
                    _dragButtonDown = true;
                    _preview.Capture = true;
                }
                if (kind == MouseButtonKind.Left && _customPickerActive)
                {
                    _selectionLocalCandidate = true;
                    _selectionLocalVisible = false;
                    _selectionStartNormX = normX;
                    _selectionStartNormY = normY;
                    _selectionMouseDownPoint = e.Location;
                    _logger.LogEvent("LOCAL RECT candidate");
                }
            }
        }

        /// <summary>
        /// Mouse capture is released first. If a drag was active, the release point is clamped to
        /// the image edge; otherwise a release outside the image sends no button-up. Any local
        /// rectangle is hidden either way.
        /// </summary>
        private void OnPreviewMouseUp(object? sender, MouseEventArgs e)
        {
            var releaseMappingClampToEdge = _dragButtonDown;
            if (_dragButtonDown)
            {
                _preview.Capture = false;
                _dragButtonDown = false;
            }
            if (_selectionLocalCandidate)
            {
                _selectionLocalCandidate = false;
                _selectionLocalVisible = false;
                _selectionOverlay?.Hide();
            }
            if (TryMapToNormalized(e.Location, out var normX, out var normY, releaseMappingClampToEdge) && TryMapButton(e.Button, out var kind))
            {
                _control.SendMouseButton(kind, false, normX, normY);
                if (e.Button == MouseButtons.Left)
                    _logger.LogEvent($"STAGELINK_DRAGTRACE MOUSE_TX UP x={normX:0.000} y={normY:0.000} btn={e.Button}");
            }
        }

        /// <summary>
        /// Adds each pulled file to the batch. While the server reports more files to come, only
        /// progress is shown; the clipboard is written once, when batchRemaining reaches 0. On an
        /// exception the batch is emptied and the error is shown.
        /// </summary>
        private void OnFilePulled(string clipboardPath, int batchRemaining)
        {
            Console.WriteLine($"[StageLinkPicker] ClientForm: OnFilePulled appele clipboardPath={clipboardPath} batchRemaining={batchRemaining}");
            try
            {
                // Plusieurs fichiers = plusieurs transferts distincts cote serveur; le presse-papiers
                // n'est pose qu'a la reception du dernier fichier du lot (batchRemaining == 0).
                if (!_pullBatch.Contains(clipboardPath))
                    _pullBatch.Add(clipboardPath);
                _pullBatchFilesSeen++;

                if (batchRemaining > 0)
                {
                    _lblFileTransfer.Visible = true;
                    _lblFileTransfer.Text = Loc.F("filetransfer.pullingMore", _pullBatchFilesSeen, batchRemaining);
                    _logger.LogEvent($"transfert fichier: recu du serveur ({System.IO.Path.GetFileName(clipboardPath)}), {batchRemaining} en attente derriere - lot pas encore finalise");
                    return;
                }

                FinalizePullBatch();
            }
            catch (Exception ex)
            {
                _pullBatch.Clear();
                _pullBatchFilesSeen = 0;
                _lblFileTransfer.Text = Loc.F("filetransfer.pullFailed", ex.Message);
            }
        }

        /// <summary>
        /// Puts every collected path on the clipboard as one file-drop list, reports one name or a
        /// count, and empties the batch for the next pull.
        /// </summary>
        private void FinalizePullBatch()
        {
            // Un seul presse-papiers contenant la liste entiere du lot, comme une selection Explorateur.
            var files = new System.Collections.Specialized.StringCollection();
            files.AddRange(_pullBatch.ToArray());
            Clipboard.SetFileDropList(files);
            _lblFileTransfer.Visible = true;
            _lblFileTransfer.Text = _pullBatch.Count == 1
                ? Loc.F("filetransfer.pulled", System.IO.Path.GetFileName(_pullBatch[0]))
                : Loc.F("filetransfer.pulledMultiple", _pullBatch.Count);
            _logger.LogEvent($"transfert fichier: lot complet recu du serveur ({_pullBatchFilesSeen} fichier(s), {_pullBatch.Count} entree(s) dans le presse-papiers), pose dans le presse-papiers");
            _pullBatch.Clear();
            _pullBatchFilesSeen = 0;
        }

        /// <summary>
        /// Only one browser exists at a time; a second request brings the open one to the front. It
        /// needs a key and an active connection. The root listing is requested before the modal
        /// loop starts, and the finally block clears the field and disposes the dialog however it
        /// closes.
        /// </summary>
        private void OpenRemoteFileBrowser()
        {
            if (_remoteBrowser != null)
            {
                _remoteBrowser.Activate();
                return;
            }
            if (_currentServerKey == null || !_btnDisconnect.Enabled)
            {
                return;
            }

            var dialog = new RemoteFileBrowserDialog(_control);
            _remoteBrowser = dialog;
            try
            {
                dialog.RequestRoot();
                dialog.ShowDialog(this);
            }
            finally
            {
                _remoteBrowser = null;
                dialog.Dispose();
            }
        }

        /// <summary>
        /// Started only updates the label. Every other status is turned into a message from its
        /// error code, with the server's own message used for unknown codes and "-" when that is
        /// blank.
        /// </summary>
        private void OnFilePullStatus(FilePullStatus status)
        {
            if (status.Kind == FilePullStatusKind.Started)
            {
                _lblFileTransfer.Visible = true;
                _lblFileTransfer.Text = Loc.F("filetransfer.remotePullStarted", status.FileCount);
                _logger.LogEvent($"FILE-PULL: recuperation demarree ({status.FileCount} fichier(s))");
                return;
            }
            var error = status.ErrorCode switch
            {
                FilePullErrorCode.RootNotConfigured => Loc.T("filetransfer.remotePullRootNotConfigured"),
                FilePullErrorCode.InvalidOrExpiredToken => Loc.T("filetransfer.remotePullInvalidToken"),
                FilePullErrorCode.SafPermissionDenied => Loc.T("filetransfer.remotePullPermissionDenied"),
                FilePullErrorCode.NoFiles => Loc.T("filetransfer.remotePullNoFiles"),
                FilePullErrorCode.TooManyFiles => Loc.T("filetransfer.remotePullTooManyFiles"),
                _ => Loc.F("filetransfer.remotePullError", string.IsNullOrWhiteSpace(status.ErrorMessage) ? "-" : status.ErrorMessage),
            };
            _lblFileTransfer.Visible = true;
            _lblFileTransfer.Text = error;
            _logger.LogEvent($"FILE-PULL: erreur {status.ErrorCode} (\"{status.ErrorMessage}\")");
            // L'erreur est aussi transmise au navigateur distant ouvert, qui sinon resterait en attente.
            _remoteBrowser?.OnRemoteError(error);
        }

        /// <summary>
        /// The wheel delta is sent raw, usually 120 per notch, and unlike buttons it does not
        /// depend on the pointer being over the image.
        /// </summary>
        private void OnPreviewMouseWheel(object? sender, MouseEventArgs e)
        {
            _control.SendMouseWheel(e.Delta);
        }

        /// <summary>
        /// Keys that usually produce a character: letters, both digit rows, space, the decimal key
        /// and the punctuation OEM keys. These wait for KeyPress so the server receives the
        /// character the keyboard layout gives.
        /// </summary>
        private static bool IsTextCandidateKey(Keys keyCode) => keyCode switch
        {
            >= Keys.A and <= Keys.Z => true,
            >= Keys.D0 and <= Keys.D9 => true,
            >= Keys.NumPad0 and <= Keys.NumPad9 => true,
            Keys.Space or Keys.Decimal or Keys.Oem1 or Keys.Oemplus or Keys.Oemcomma or Keys.OemMinus
                or Keys.OemPeriod or Keys.OemQuestion or Keys.Oemtilde or Keys.OemOpenBrackets
                or Keys.Oem5 or Keys.OemCloseBrackets or Keys.OemQuotes or Keys.Oem8 or Keys.OemBackslash => true,
            _ => false,
        };

        /// <summary>
        /// Returning false for the arrows stops the form from using them to move focus between
        /// controls, so they reach KeyDown and are forwarded.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            var keyCode = keyData & Keys.KeyCode;
            if (keyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down) return false;
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// Typing into the host, port or combo boxes stays local; none of the key handlers forward
        /// anything while one of them is active.
        /// </summary>
        private bool IsLocalInputFocused() => ActiveControl is TextBox or ComboBox;

        /// <summary>
        /// Runs on the video client's thread. It counts messages and bytes and records a gap
        /// whenever a sequence is not exactly the previous one plus one, so after 41 either 43 or
        /// 40 counts as a gap. It then hands the payload to the handler for its type.
        /// </summary>
        private void OnMessageReceived(object? sender, ReceivedMessageInfo info)
        {
            Interlocked.Increment(ref _messagesReceived);
            Interlocked.Add(ref _bytesReceived, info.Payload.Length);
            if (_lastSequence.HasValue && info.Sequence != _lastSequence.Value + 1)
            {
                Interlocked.Increment(ref _sequenceGaps);
            }
            _lastSequence = info.Sequence;
            switch (info.Type)
            {
                case MessageType.VideoFormatInfo:
                    HandleFormatInfo(info.Payload);
                    break;
                case MessageType.VideoFrameH264:
                    HandleH264Frame(info.Sequence, info.Payload);
                    break;
                case MessageType.VideoFrameJpeg:
                    _logger.LogFrame(info.Sequence, "jpeg", info.Payload.Length, 0, 0);
                    HandleJpegFrame(info.Payload);
                    break;
                // The frame timestamp starts with 8 bytes of UTC ticks in 100 ns units, so dividing
                // by 10,000 gives milliseconds. For example, a difference of 250,000 ticks is 25
                // ms. This only means something if both machines' clocks agree.
                case MessageType.FrameTimestamp:
                    var ticks = BitConverter.ToInt64(info.Payload, 0);
                    _lastLatencyMs = (DateTime.UtcNow.Ticks - ticks) / 10_000.0;
                    break;
            }
        }

        /// <summary>
        /// Recreates the decoder on every format message, even when the size has not changed. The
        /// connected view is entered on the UI thread, and the window is resized only when the
        /// resolution differs from the last one.
        /// </summary>
        private void HandleFormatInfo(byte[] payload)
        {
            var format = VideoFormatInfo.FromBytes(payload);
            var resolutionChanged = format.Width != _lastFormatWidth || format.Height != _lastFormatHeight;
            _lastFormatWidth = format.Width;
            _lastFormatHeight = format.Height;
            _decoder?.Dispose();
            _decoder = H264StreamDecoder.TryCreate(format.Width, format.Height, _presenter.GetOrCreateDeviceManager());
            var statusText = _decoder != null
                ? Loc.F("decoder.success",
                    _decoder.IsHardware ? Loc.T("decoder.hardware") : Loc.T("decoder.software"),
                    _decoder.IsD3D11Aware ? Loc.T("decoder.d3d11Suffix") : "",
                    _decoder.DecoderName,
                    _decoder.LowLatencyModeApplied ? Loc.T("decoder.lowLatencyOk") : Loc.T("decoder.lowLatencyFail"),
                    format.Width,
                    format.Height)
                : Loc.F("decoder.failure", format.Width, format.Height);
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(() =>
                {
                    _decoderStatusText = statusText;
                    EnterConnectedView();
                    if (resolutionChanged) ResizeWindowToAspectRatio(format.Width, format.Height);
                }));
            }
        }

        // Vue connectee: l'apercu occupe la fenetre, les panneaux d'accueil sont masques.
        // Deconnexion via le bouton de la barre du haut ou Echap.
        private void EnterConnectedView()
        {
            _preview.Visible = true;
            _connectingUiActive = false;
            _refreshConnectingPresentation?.Invoke();
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            foreach (var control in _idleRows)
            {
                control.Visible = false;
            }
            _connectedTopBar.Visible = true;
            Controls.SetChildIndex(_connectedTopBar, Controls.Count - 1);
            PerformLayout();
        }

        /// <summary>
        /// Brings back all idle rows and the fixed border. _refreshConnectingPresentation then
        /// decides between the idle cards and the connecting card and sizes the window.
        /// </summary>
        private void ExitConnectedView()
        {
            _preview.Visible = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            foreach (var control in _idleRows)
            {
                control.Visible = true;
            }
            _connectedTopBar.Visible = false;
            _refreshConnectingPresentation?.Invoke();
        }

        // Redimensionne la fenetre pour suivre le ratio de la video du serveur et eviter les
        // bandes noires.
        private void ResizeWindowToAspectRatio(int videoWidth, int videoHeight)
        {
            if (videoWidth <= 0 || videoHeight <= 0) return;
            // In the connected view the preview fills everything else, so this is the height of
            // the visible top bar.
            var chromeVerticalSpace = ClientSize.Height - _preview.ClientSize.Height;
            // Plafonne a 85% de la zone de travail pour ne jamais occuper tout l'ecran.
            var workingArea = Screen.FromControl(this).WorkingArea;
            var availableHeight = (int)(workingArea.Height * 0.85) - chromeVerticalSpace;
            var availableWidth = (int)(workingArea.Width * 0.85);
            var aspect = (double)videoWidth / videoHeight;
            int targetContentHeight = Math.Max(1, availableHeight);
            int targetContentWidth = (int)(targetContentHeight * aspect);
            if (targetContentWidth > availableWidth)
            {
                targetContentWidth = availableWidth;
                targetContentHeight = (int)(targetContentWidth / aspect);
            }
            ClientSize = new Size(targetContentWidth, targetContentHeight + chromeVerticalSpace);
        }

        // Le decodeur rend soit une texture GPU NV12 (rendue directement par le presenter D3D11),
        // soit une image CPU.
        private void HandleH264Frame(uint sequence, byte[] payload)
        {
            // Sans decodeur (format refuse), la trame est ignoree.
            if (_decoder == null)
                return;

            DecodedFrame? decoded;
            try
            {
                decoded = _decoder.DecodeFrame(payload);
            }
            catch (Exception ex)
            {
                ShowDecodeError(Loc.F("decoder.exception", ex.Message));
                _logger.LogFrame(sequence, "h264", payload.Length, _decoder.LastMfMs, _decoder.LastConvertMs);
                return;
            }

            _mfMsSum += _decoder.LastMfMs;
            _mfMsMax = Math.Max(_mfMsMax, _decoder.LastMfMs);
            _convertMsSum += _decoder.LastConvertMs;
            _convertMsMax = Math.Max(_convertMsMax, _decoder.LastConvertMs);
            _timingSamples++;
            _logger.LogFrame(sequence, "h264", payload.Length, _decoder.LastMfMs, _decoder.LastConvertMs);

            if (decoded != null)
            {
                ShowFrame(decoded);
            }
            else if (_decoder.LastError != null)
            {
                ShowDecodeError(_decoder.LastError);
            }
        }

        /// <summary>
        /// Only stores the message for the diagnostic report; it does not change any visible label.
        /// </summary>
        private void ShowDecodeError(string message)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new Action(() =>
                {
                    _decoderStatusText = Loc.F("decoder.error", message);
                }));
            }
        }

        /// <summary>
        /// The copy is made so the bitmap no longer depends on the memory stream, which is closed
        /// when this method returns. The frame then takes ownership of the copy.
        /// </summary>
        private void HandleJpegFrame(byte[] payload)
        {
            try
            {
                using var ms = new MemoryStream(payload);
                using var loaded = new Bitmap(ms);
                var copy = new Bitmap(loaded);
                ShowFrame(new DecodedFrame { Width = copy.Width, Height = copy.Height, CpuBitmap = copy });
            }
            catch
            {
                // Trame JPEG corrompue: ignoree, prochaine trame prendra le relais.
            }
        }

        /// <summary>
        /// Counts the frame, then puts it in the single slot, disposing any frame that was waiting.
        /// Only the caller that finds no render pending posts RenderLatestFrame. If three frames
        /// arrive during one render, only the third is drawn.
        /// </summary>
        private void ShowFrame(DecodedFrame frame)
        {
            Interlocked.Increment(ref _framesThisSecond);

            if (!IsHandleCreated || IsDisposed)
            {
                frame.Dispose();
                return;
            }

            DecodedFrame? dropped;
            bool schedule;
            lock (_pendingFrameLock)
            {
                dropped = _pendingFrame;
                _pendingFrame = frame;
                schedule = !_renderScheduled;
                if (schedule)
                    _renderScheduled = true;
            }

            // Disposed after the lock is released so that releasing a texture or bitmap never
            // holds up the render loop waiting on _pendingFrameLock.
            dropped?.Dispose();

            if (schedule)
            {
                try
                {
                    // BeginInvoke can throw when the window handle is gone or going; the flag is
                    // cleared so a later frame can try to schedule again.
                    BeginInvoke(new Action(RenderLatestFrame));
                }
                catch (ObjectDisposedException)
                {
                    lock (_pendingFrameLock)
                    {
                        _renderScheduled = false;
                    }
                }
                catch (InvalidOperationException)
                {
                    lock (_pendingFrameLock)
                    {
                        _renderScheduled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread and keeps taking the slot until it is empty. A frame that arrives
        /// during a render is drawn in the same call, because _renderScheduled stays true until the
        /// slot is found empty.
        /// </summary>
        private void RenderLatestFrame()
        {
            while (true)
            {
                if (_shuttingDown) return;
                DecodedFrame? frame;
                lock (_pendingFrameLock)
                {
                    frame = _pendingFrame;
                    _pendingFrame = null;
                    if (frame == null)
                    {
                        _renderScheduled = false;
                        return;
                    }
                }
                var renderStart = Stopwatch.StartNew();
                // GPU frames give their NV12 texture and subresource index directly. CPU frames
                // are locked as 32-bit RGB so the presenter can copy their pixels, then unlocked.
                if (frame.GpuTexture is { } gpuTex)
                {
                    _presenter.UpdateFrameFromNv12Texture(gpuTex, frame.GpuSubresourceIndex, frame.Width, frame.Height);
                }
                else if (frame.CpuBitmap is { } bmp)
                {
                    var locked = bmp.LockBits(
                        new Rectangle(0, 0, bmp.Width, bmp.Height),
                        System.Drawing.Imaging.ImageLockMode.ReadOnly,
                        System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    try
                    {
                        _presenter.UpdateFrame(locked.Scan0, bmp.Width, bmp.Height, locked.Stride);
                    }
                    finally
                    {
                        bmp.UnlockBits(locked);
                    }
                }
                // The frame size is updated here, on the UI thread, after the upload; mouse
                // mapping and overlay placement read it from here on.
                _frameWidth = frame.Width;
                _frameHeight = frame.Height;
                frame.Dispose();

                if (_preview.ClientSize.Width > 0 && _preview.ClientSize.Height > 0)
                {
                    var displayRect = ComputeDisplayRect(_frameWidth, _frameHeight, _preview.ClientSize.Width, _preview.ClientSize.Height);
                    _presenter.Render(_preview.ClientSize.Width, _preview.ClientSize.Height, displayRect.X, displayRect.Y, displayRect.Width, displayRect.Height);
                }
                // Render time covers the upload and the Render call and feeds the render part of
                // the statistics.
                var renderMs = renderStart.Elapsed.TotalMilliseconds;
                _renderMsSum += renderMs;
                _renderMsMax = Math.Max(_renderMsMax, renderMs);
                _renderSamples++;
            }
        }

        /// <summary>
        /// Same disconnect as every other path, followed by a confirmation message.
        /// </summary>
        private void DisconnectByUser()
        {
            DoDisconnect();
            MessageBox.Show(this, Loc.T("conn.userDisconnected"), Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Spinner minimal pour l'etat "Connexion...": un cercle et un arc de 100 degres dessines
        // via GDI+, animes par un Timer WinForms demarre seulement pendant la connexion.
        private sealed class ConnectingSpinner : Control
        {
            /// <summary>
            /// 24 degrees every 60 ms is one full turn in 15 ticks, or 900 ms.
            /// </summary>
            private readonly System.Windows.Forms.Timer _timer;
            private float _angle;

            public ConnectingSpinner()
            {
                // Double buffering with all painting done in OnPaint keeps the 60 ms redraws from
                // flickering.
                SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
                Width = 30;
                Height = 30;
                _timer = new System.Windows.Forms.Timer { Interval = 60 };
                _timer.Tick += (_, _) =>
                {
                    _angle = (_angle + 24f) % 360f;
                    Invalidate();
                };
            }

            public void StartSpinning() => _timer.Start();
            public void StopSpinning() => _timer.Stop();

            /// <summary>
            /// Clears with the back colour, draws the full ring in the border colour, then draws a
            /// 100-degree arc from the current angle with rounded ends.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var back = new SolidBrush(BackColor)) g.FillRectangle(back, ClientRectangle);
                var arcRect = new RectangleF(3, 3, Width - 6, Height - 6);
                using (var pen = new Pen(Theme.Border, 3f))
                {
                    g.DrawEllipse(pen, arcRect);
                    using (var activePen = new Pen(Theme.Blue, 3f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        g.DrawArc(activePen, arcRect, _angle, 100f);
                    }
                }
            }

            /// <summary>
            /// The timer is disposed with the control, so it stops ticking once the control is
            /// gone.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing) _timer.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
