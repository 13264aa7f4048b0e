/*
 * Runs the server's main window. It creates the video, audio, control, file-transfer,
 * clipboard-push and discovery services around one shared PairingManager, shows pairing, device,
 * license and network state, and passes events from one service to another. Most service events
 * are sent to the UI thread with BeginInvoke, where they update the connection flags, the labels
 * and the cached diagnostic strings that WriteDiagnosticReport later writes to a file. A
 * SessionCoordinator counts channel connects and disconnects and starts or stops the capture
 * resources. Services start only in the Load handler, and the license mode can stop them from
 * starting at all. Layout is manual: each zone stacks and centres its visible rows, and
 * FitWindowToContent sizes the window to the result.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using StageLink.Common.Localization;
using StageLink.Common.Network;
using StageLink.Common.Protocol;
using StageLink.Server.Diagnostics;
using StageLink.Server.Discovery;
using StageLink.Server.Input;
using StageLink.Server.Net;
using StageLink.Server.Security;

namespace StageLink.Server;

public sealed class ServerForm : Form
{
    /// <summary>
    /// Shown in the window title and the diagnostic report, and passed both to the streaming
    /// service and to each license server ping.
    /// </summary>
    private const string BuildTag = "build-120";
    /// <summary>
    /// The five listening ports are consecutive; only the video and control ports appear in the
    /// diagnostic ports line.
    /// </summary>
    private const int VideoPort = 8765;
    private const int ControlPort = 8766;
    private const int FileTransferPort = 8767;
    private const int FilePullClientPort = 8768;
    private const int AudioPort = 8769;

    private readonly Label _lblConnectionSummary;
    private readonly Label _lblPairingCode;
    private readonly Label _lblServerIp;
    private readonly Label _lblPairingEmailStatus;
    private readonly Button _btnNewCode;
    private readonly ListBox _lstDevices;
    private readonly Button _btnRevoke;
    private readonly Label _lblFileTransfer;
    private readonly Button _btnToggleDiagnostics;
    private readonly ToolTip _toolTip;

    /// <summary>
    /// The diagnostic strings below start with localized placeholders and are overwritten by
    /// service events, the refresh timer and license updates; WriteDiagnosticReport joins them in a
    /// fixed order.
    /// </summary>
    private string _portsText;
    private string _encoderStatusText;
    private string _audioStatusText;
    private string _statsText;
    private string _perfText;
    private string _logFileText;
    private string _discoveryText;
    private string _licenseDiagText;
    private string _pingDiagText;

    /// <summary>
    /// Ticks once a second after StartServices: it refreshes the stats text and the IP label, then
    /// refits the window.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer = new() { Interval = 1000 };
    private readonly CheckBox _chkTooltips;
    private readonly CheckBox _chkAutoStart;
    private readonly ComboBox _cmbLanguage;
    private readonly ServerSettings _settings;
    private readonly LicenseManager _licenseManager;
    /// <summary>
    /// Wraps a stored device for the revoke list box, which shows whatever ToString returns.
    /// </summary>
    private sealed record DeviceListItem(AuthorizedDevice Device)
    {
        public override string ToString()
            => $"{Device.DeviceName}  ({Device.DeviceId.ToString()[..8]}...)  -  {Loc.F("device.pairedOn", Device.PairedAtUtc.ToString("yyyy-MM-dd HH:mm"))}";
    }
    private readonly PairingEmailService _pairingEmail;
    private readonly Label _lblLicenseStatus;
    private readonly Button _btnCopyFingerprint;
    private readonly Button _btnBuyLicense;
    private readonly Button _btnActivateByEmail;
    private readonly Button _btnPairingEmailSetup;
    private readonly FlowLayoutPanel _fingerprintPanel;
    /// <summary>
    /// Started in the constructor and ticks every second, but does nothing unless _sessionStartedAt
    /// holds a time.
    /// </summary>
    private readonly System.Windows.Forms.Timer _sessionLimitTimer = new() { Interval = 1000 };
    /// <summary>
    /// 6 h × 3,600 s × 1,000 ms = 21,600,000 ms between license server pings, on top of the ping
    /// fired on Load.
    /// </summary>
    private readonly System.Windows.Forms.Timer _licensePingTimer = new() { Interval = 6 * 3600 * 1000 };
    /// <summary>
    /// Polls for a purchased or activated license every 4 s; with LicenseFetchMaxAttempts = 150
    /// that is 150 × 4 s = 600 s before giving up.
    /// </summary>
    private readonly System.Windows.Forms.Timer _licenseFetchTimer = new() { Interval = 4000 };
    private int _licenseFetchAttempts;
    private const int LicenseFetchMaxAttempts = 150; // 10 minutes
    /// <summary>
    /// Localization key of the message shown when polling runs out; StartLicenseFetchPolling resets
    /// it for each run.
    /// </summary>
    private string _licenseFetchTimeoutMessageKey = "msg.licenseNotReceived";

    /// <summary>
    /// Raw token of the current license fetch. Only its hash goes into the purchase URL or the
    /// activation dialog, while the raw value is sent when polling. It is null when no fetch is
    /// pending.
    /// </summary>
    private string? _licenseFetchToken;
    /// <summary>
    /// Set only when a video client connects in DemoSessionLimited mode, and cleared on disconnect
    /// or when the limit is reached.
    /// </summary>
    private DateTime? _sessionStartedAt;
    /// <summary>
    /// Starts at DateTime.MinValue so that the first session-limit tick of a limited session shows
    /// the reminder at once.
    /// </summary>
    private DateTime _lastNagShownAt = DateTime.MinValue;
    /// <summary>
    /// The two flags drive the connection summary text and the colour of the status dot; control
    /// counts only after the device has been authorized.
    /// </summary>
    private bool _videoConnected;
    private bool _controlConnected;

    private readonly PairingManager _pairing = new();
    private readonly SessionCoordinator _session = new();
    private readonly StreamingService _service;
    private readonly AudioService _audioService;
    private readonly ControlServer _controlServer;
    private readonly FileTransferServer _fileTransfer;
    /// <summary>
    /// Temp paths of received files, collected until the last file of a batch arrives and then
    /// pasted together.
    /// </summary>
    private readonly List<string> _pasteBatch = new();
    private readonly ClipboardPushSender _clipboardPush;
    private readonly DiscoveryResponder _discovery;
    private readonly Panel _mainPanel = new() { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16, 25, 16, 16) };
    /// <summary>
    /// Fixed width of the host and devices cards; the other zones are measured but never narrower
    /// than the host card.
    /// </summary>
    private const int MainRowWidth = 387;
    private const int HeaderPanelHeight = 78;
    private readonly Panel _hostCard = new() { Padding = new Padding(20, 18, 20, 18), Margin = new Padding(3, 3, 3, 11) };
    private readonly Panel _authorizedDevicesCard = new() { Padding = new Padding(20, 16, 20, 16), Margin = new Padding(3, 3, 3, 11) };
    private readonly Panel _licenseZone = new() { Padding = new Padding(0, 0, 0, 8), Margin = new Padding(3, 3, 3, 11) };
    private readonly FlowLayoutPanel _licenseActionsRow = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
    /// <summary>
    /// Static, so the change-only logging of interfaces is shared by every call to the static
    /// GetLocalIPv4Addresses.
    /// </summary>
    private static string? _lastLoggedIpDiagnostic;
    private readonly Panel _footerZone = new() { Padding = new Padding(0, 12, 0, 0) };
    private readonly Panel _footerDivider = new() { Height = 1, Margin = new Padding(0, 0, 0, 14) };

    /// <summary>
    /// Builds every control, creates the services and subscribes to all events, but starts no
    /// network service; that happens in the Load handler.
    /// </summary>
    public ServerForm(ServerSettings settings)
    {
        _lblConnectionSummary = new Label { AutoSize = true, Text = Loc.T("status.waiting") };
        _lblPairingCode = new Label { AutoSize = true, Font = Theme.MonoFont, ForeColor = Theme.Accent, Text = Loc.T("pairing.none") };
        _lblServerIp = new Label { AutoSize = true, Text = Loc.T("ip.searching") };
        _lblPairingEmailStatus = new Label
        {
            AutoSize = true,
            Text = "",
            Font = new Font("Segoe UI", 8F),
            Margin = new Padding(0, 6, 0, 0),
            MaximumSize = new Size(MainRowWidth - (20 * 2), 0),
        };
        _btnNewCode = new Button { Text = Loc.T("btn.newCode") };
        _lstDevices = new ListBox { Width = 380, IntegralHeight = false };
        _btnRevoke = new Button { Text = Loc.T("btn.revoke") };
        _lblFileTransfer = new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(620, 0),
            TextAlign = System.Drawing.ContentAlignment.TopCenter,
            Margin = new Padding(0, 8, 0, 0),
            Text = Loc.T("filetransfer.none"),
        };
        _btnToggleDiagnostics = new Button { Text = Loc.T("btn.diagnostic"), Margin = new Padding(0, 8, 0, 0) };
        _toolTip = new ToolTip { InitialDelay = 300, ReshowDelay = 100, AutoPopDelay = 15000 };
        _portsText = Loc.F("diag.ports", VideoPort, ControlPort);
        _encoderStatusText = Loc.T("diag.encoder.waiting");
        _audioStatusText = Loc.T("audio.waiting");
        _statsText = Loc.T("diag.stats.initial");
        _perfText = Loc.T("diag.perf.initial");
        _logFileText = "Journal : -";
        _discoveryText = Loc.T("diag.discovery.none");
        _licenseDiagText = Loc.T("diag.license.none");
        _pingDiagText = Loc.T("diag.ping.initial");
        _chkTooltips = new CheckBox { Text = Loc.T("chk.tooltips"), AutoSize = true, Checked = true, Margin = new Padding(0, 3, 0, 3) };
        _chkAutoStart = new CheckBox { Text = Loc.T("chk.autoStart"), AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
        _cmbLanguage = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        _lblLicenseStatus = new Label { AutoSize = true, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        _btnCopyFingerprint = new Button { Text = Loc.T("btn.copyFingerprint") };
        _btnBuyLicense = new Button { Text = Loc.T("btn.buyLicense"), Margin = new Padding(0, 4, 0, 8) };
        _btnActivateByEmail = new Button { Text = Loc.T("btn.activateByEmail"), Margin = new Padding(0, 0, 0, 8) };
        _btnPairingEmailSetup = new Button { Text = Loc.T("btn.pairingEmailSetup"), Margin = new Padding(0, 0, 0, 0) };
        _fingerprintPanel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };

        StartupLog.Mark("ServerForm ctor: debut");

        _settings = settings;

        // Every service gets the same _pairing instance, so pairing state and the authorized
        // device store are shared across all channels.
        _discovery = new DiscoveryResponder(VideoPort, ServerDeviceName.Current(_settings));
        _service = new StreamingService(VideoPort, BuildTag, _pairing, 15, 4000000);
        _audioService = new AudioService(AudioPort, _pairing);
        _controlServer = new ControlServer(ControlPort, _pairing);
        _fileTransfer = new FileTransferServer(FileTransferPort, _pairing);
        // The clipboard push sender works through the control server and the device store, and
        // uses the client-side pull port.
        _clipboardPush = new ClipboardPushSender(_controlServer, _pairing.Store, FilePullClientPort);

        StartupLog.Mark("ServerForm ctor: avant LicenseManager (empreinte machine via WMI - suspect n.1)");
        _licenseManager = new LicenseManager(_settings);
        StartupLog.Mark("ServerForm ctor: apres LicenseManager");

        _pairingEmail = new PairingEmailService(_pairing, _licenseManager);

        Text = Loc.F("title", BuildTag);
        Width = 780;
        Height = 780;
        MinimumSize = new Size(260, 300);
        // The user cannot resize the window; FitWindowToContent sets its client size from the
        // content.
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        TrySetIcon();
        // Computed once before the first paint; the refresh timer keeps it current after
        // StartServices.
        _lblServerIp.Text = ComputeServerIpText();

        // Header avec logo vectoriel StageLink + wordmark.
        var headerPanel = new Panel { Dock = DockStyle.Top, Height = HeaderPanelHeight };
        var headerWordmarkFont = new Font("Segoe UI", 17F, FontStyle.Bold);
        var headerTagFont = new Font("Segoe UI", 7.5F, FontStyle.Bold);
        headerPanel.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var logoRect = new RectangleF(14, 16, 22, 18);
            Theme.DrawChainLogo(g, logoRect, Theme.Accent);
            // Both halves are measured with NoPadding, so "Link" is drawn right where "Stage" ends
            // and the two colours read as one word.
            var stageSize = System.Windows.Forms.TextRenderer.MeasureText("Stage", headerWordmarkFont, Size.Empty, TextFormatFlags.NoPadding);
            var linkSize = System.Windows.Forms.TextRenderer.MeasureText("Link", headerWordmarkFont, Size.Empty, TextFormatFlags.NoPadding);
            var wordmarkX = (int)(logoRect.Right + 10);
            var stageRect = new Rectangle(wordmarkX, 12, stageSize.Width, stageSize.Height);
            System.Windows.Forms.TextRenderer.DrawText(g, "Stage", headerWordmarkFont, stageRect, Theme.Text, TextFormatFlags.NoPadding);
            var linkRect = new Rectangle(wordmarkX + stageSize.Width, 12, linkSize.Width, linkSize.Height);
            System.Windows.Forms.TextRenderer.DrawText(g, "Link", headerWordmarkFont, linkRect, Theme.Blue, TextFormatFlags.NoPadding);
            // The subtitle sits 4 px below the wordmark and starts at the same x.
            var subRect = new Rectangle(wordmarkX, stageRect.Bottom + 4, 320, 18);
            System.Windows.Forms.TextRenderer.DrawText(g, Loc.T("role.host.subtitle"), headerTagFont, subRect, Theme.Muted, TextFormatFlags.Left);
        };
        // Selecteur de langue positionne au bord droit du header, centre verticalement.
        _cmbLanguage.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // For a 780 px wide header, x = 780 − 150 − 14 = 616; y centres the combo box in the 78 px
        // header and never goes negative.
        void PositionLanguageSelector() => _cmbLanguage.Location = new Point(
            headerPanel.ClientSize.Width - _cmbLanguage.Width - 14,
            Math.Max(0, (headerPanel.Height - _cmbLanguage.Height) / 2));
        headerPanel.Controls.Add(_cmbLanguage);
        // The selector is positioned only on header resizes, which happen when the docked header
        // gets its width.
        headerPanel.Resize += (_, _) => PositionLanguageSelector();

        _licenseZone.Controls.Add(_lblLicenseStatus);
        // These margins replace the ones set when the buttons were created, so the buy and
        // activate buttons sit 10 px apart in the actions row.
        _btnBuyLicense.Margin = new Padding(0, 0, 10, 0);
        _btnActivateByEmail.Margin = new Padding(0, 0, 0, 0);
        _licenseActionsRow.Controls.Add(_btnBuyLicense);
        _licenseActionsRow.Controls.Add(_btnActivateByEmail);
        _licenseActionsRow.Controls.Add(_btnPairingEmailSetup);
        _licenseZone.Controls.Add(_licenseActionsRow);
        _fingerprintPanel.Controls.Add(_btnCopyFingerprint);
        _fingerprintPanel.Margin = new Padding(0, 8, 0, 0);
        _licenseZone.Controls.Add(_fingerprintPanel);
        // Rows are added to _mainPanel in display order (license zone, host card, devices card,
        // footer), and LayoutMainPanelRows stacks them in that collection order.
        _mainPanel.Controls.Add(_licenseZone);

        _hostCard.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The rounded card is inset 8 px sideways and 4 px vertically with a 14 px corner
            // radius; Math.Max keeps the rectangle at least 1 px when the card is tiny.
            using var path = Theme.RoundedRectPath(new Rectangle(8, 4, Math.Max(1, _hostCard.Width - 16), Math.Max(1, _hostCard.Height - 8)), 14);
            using var fill = new SolidBrush(Theme.Panel);
            g.FillPath(fill, path);
            using var border = new Pen(Theme.Border, 1f);
            g.DrawPath(border, path);
        };
        var connectionDot = new Panel { Width = 10, Height = 10, Margin = new Padding(0, 5, 8, 0) };
        connectionDot.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Both channels connected gives Accent2, one of them gives Accent, and none gives
            // Muted.
            using var brush = new SolidBrush(_videoConnected && _controlConnected ? Theme.Accent2 : (_videoConnected || _controlConnected) ? Theme.Accent : Theme.Muted);
            e.Graphics.FillEllipse(brush, 0, 0, connectionDot.Width, connectionDot.Height);
        };
        // The dot is repainted only when the summary text changes; UpdateConnectionSummary sets
        // the text and the dot colour from the same two flags.
        _lblConnectionSummary.TextChanged += (_, _) => connectionDot.Invalidate();
        var connectionStatusRow = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        connectionStatusRow.Controls.Add(connectionDot);
        connectionStatusRow.Controls.Add(_lblConnectionSummary);
        _hostCard.Controls.Add(connectionStatusRow);

        // Le libelle "Code de jumelage" et le code sont centres l'un par rapport a l'autre ;
        // le centrage est recalcule a chaque changement du code.
        var pairingHeaderLabel = new Label { AutoSize = true, Text = Loc.T("pairing.header"), Font = new Font("Segoe UI", 8F, FontStyle.Bold), Margin = new Padding(0, 12, 0, 0) };
        void LayoutPairingLabels(bool hasCode)
        {
            var previousFont = _lblPairingCode.Font;
            _lblPairingCode.Font = hasCode ? new Font("Consolas", 20F, FontStyle.Bold) : new Font("Segoe UI", 11F, FontStyle.Regular);
            // The font made by the previous call is released; the theme's shared font is kept.
            if (previousFont != Theme.MonoFont) previousFont.Dispose();
            _lblPairingCode.ForeColor = hasCode ? Theme.Accent : Theme.Muted;
            // Example: header 120 px wide and code 200 px wide give cardWidth 200, so the header
            // gets a left margin of (200 − 120) / 2 = 40 and the code gets 0.
            var headerWidth = pairingHeaderLabel.GetPreferredSize(new Size(int.MaxValue, int.MaxValue)).Width;
            var codeWidth = _lblPairingCode.GetPreferredSize(new Size(int.MaxValue, int.MaxValue)).Width;
            var cardWidth = Math.Max(headerWidth, codeWidth);
            pairingHeaderLabel.Margin = new Padding(Math.Max(0, (cardWidth - headerWidth) / 2), pairingHeaderLabel.Margin.Top, 0, pairingHeaderLabel.Margin.Bottom);
            _lblPairingCode.Margin = new Padding(Math.Max(0, (cardWidth - codeWidth) / 2), _lblPairingCode.Margin.Top, 0, _lblPairingCode.Margin.Bottom);
        }
        var pairingCodeBlock = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        pairingCodeBlock.Controls.Add(pairingHeaderLabel);
        pairingCodeBlock.Controls.Add(_lblPairingCode);
        _hostCard.Controls.Add(pairingCodeBlock);
        _hostCard.Controls.Add(_btnNewCode);
        _hostCard.Controls.Add(_lblPairingEmailStatus);
        _lblServerIp.Margin = new Padding(0, 14, 0, 0);
        _hostCard.Controls.Add(_lblServerIp);
        _mainPanel.Controls.Add(_hostCard);

        _authorizedDevicesCard.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = Theme.RoundedRectPath(new Rectangle(8, 4, Math.Max(1, _authorizedDevicesCard.Width - 16), Math.Max(1, _authorizedDevicesCard.Height - 8)), 14);
            using var fill = new SolidBrush(Theme.Panel2);
            g.FillPath(fill, path);
            using var border = new Pen(Theme.Border, 1f);
            g.DrawPath(border, path);
        };

        var authorizedLabel = new Label { AutoSize = true, Text = Loc.T("lbl.devicesAuthorized"), Margin = new Padding(0, 0, 0, 4) };
        _authorizedDevicesCard.Controls.Add(authorizedLabel);

        _lstDevices.Margin = new Padding(0, 0, 0, 10);
        _authorizedDevicesCard.Controls.Add(_lstDevices);
        _authorizedDevicesCard.Controls.Add(_btnRevoke);
        _mainPanel.Controls.Add(_authorizedDevicesCard);

        _footerDivider.Paint += (_, e) => Theme.DrawDivider(e.Graphics, new Rectangle(0, 0, _footerDivider.Width, _footerDivider.Height), Theme.Border);
        _footerZone.Controls.Add(_footerDivider);

        _lblFileTransfer.Margin = new Padding(0, 0, 0, 12);
        _footerZone.Controls.Add(_lblFileTransfer);

        var footerOptionsRow = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        footerOptionsRow.Controls.Add(_chkTooltips);
        footerOptionsRow.Controls.Add(_chkAutoStart);
        _footerZone.Controls.Add(footerOptionsRow);

        _btnToggleDiagnostics.Margin = new Padding(0, 14, 0, 0);
        _footerZone.Controls.Add(_btnToggleDiagnostics);
        _mainPanel.Controls.Add(_footerZone);

        // LogFilePath is read once here; when it is null the diagnostic line says logging is off.
        _logFileText = _service.LogFilePath is not null ? Loc.F("diag.log.value", Path.GetFileName(_service.LogFilePath)) : Loc.T("diag.log.disabled");

        Controls.Add(_mainPanel);
        // The header is added after the fill panel so that, being docked Top, it takes the top
        // strip and _mainPanel fills the rest.
        Controls.Add(headerPanel);

        Theme.ApplyDark(this);
        // Controls drawn over the host card get Theme.Panel, the colour its Paint handler fills,
        // and the devices label gets Theme.Panel2 like its card.
        foreach (var control in new Control[] { footerOptionsRow, connectionDot, _lblConnectionSummary, pairingCodeBlock, pairingHeaderLabel, _lblPairingCode, _lblServerIp, _lblPairingEmailStatus })
        {
            control.BackColor = Theme.Panel;
        }
        authorizedLabel.BackColor = Theme.Panel2;
        Theme.StylePrimaryButton(_btnNewCode);
        Theme.StyleSecondaryButton(_btnRevoke);
        Theme.StyleSecondaryButton(_btnToggleDiagnostics);
        Theme.StyleSecondaryButton(_btnCopyFingerprint);
        Theme.StylePrimaryButton(_btnBuyLicense);
        Theme.StyleSecondaryButton(_btnActivateByEmail);
        Theme.StyleSecondaryButton(_btnPairingEmailSetup);
        _lstDevices.BorderStyle = BorderStyle.FixedSingle;
        // Room for two list items plus 6 px of border.
        _lstDevices.Height = (_lstDevices.ItemHeight * 2) + 6;
        // Lays out the "no code" state; the label still holds the theme's shared font here, so
        // that font is not disposed.
        LayoutPairingLabels(false);
        pairingHeaderLabel.ForeColor = Theme.Muted;
        _lblServerIp.ForeColor = Theme.Muted;
        _lblPairingEmailStatus.ForeColor = Theme.Muted;
        _lblFileTransfer.ForeColor = Theme.Muted;

        // Selecteur de langue (menu deroulant) : "Automatique" (null) + les langues du catalogue.
        _cmbLanguage.Items.Add(new LanguageItem(null));
        foreach (var language in LanguageInfo.All)
        {
            _cmbLanguage.Items.Add(new LanguageItem(language));
        }
        // An empty stored language means the "Automatic" entry at index 0, as does a stored code
        // that matches no catalogue language.
        _cmbLanguage.SelectedItem = _settings.Language == ""
            ? _cmbLanguage.Items[0]
            : _cmbLanguage.Items.Cast<LanguageItem>()
                .FirstOrDefault(i => i.Value.HasValue && LanguageInfo.Code(i.Value.Value) == _settings.Language) ?? _cmbLanguage.Items[0];

        _toolTip.BackColor = Theme.Panel2;
        _toolTip.ForeColor = Theme.Text;
        _toolTip.SetToolTip(_btnNewCode, Loc.T("tt.newCode"));
        _toolTip.SetToolTip(_lblPairingCode, Loc.T("tt.pairingCode"));
        _toolTip.SetToolTip(_lblServerIp, Loc.T("tt.serverIp"));
        _toolTip.SetToolTip(_lstDevices, Loc.T("tt.devices"));
        _toolTip.SetToolTip(_btnRevoke, Loc.T("tt.revoke"));
        _toolTip.SetToolTip(_btnToggleDiagnostics, Loc.T("tt.diagnostic"));
        _toolTip.SetToolTip(_btnCopyFingerprint, Loc.T("tt.copyFingerprint"));
        _toolTip.SetToolTip(_btnBuyLicense, Loc.T("tt.buyLicense"));
        _toolTip.SetToolTip(_btnActivateByEmail, Loc.T("tt.activateByEmail"));
        _toolTip.SetToolTip(_btnPairingEmailSetup, Loc.T("tt.pairingEmailSetup"));
        _toolTip.SetToolTip(_cmbLanguage, Loc.T("tt.language"));
        _toolTip.SetToolTip(_chkAutoStart, Loc.T("tt.autoStart"));
        // Copies the machine fingerprint; any clipboard exception is swallowed, so the click does
        // nothing.
        _btnCopyFingerprint.Click += (_, _) =>
        {
            try { System.Windows.Forms.Clipboard.SetText(_licenseManager.MachineId); }
            catch { }
        };
        _btnBuyLicense.Click += (_, _) =>
        {
            try
            {
                var lang = LanguageInfo.Code(Loc.Current);
                // The token is kept only after the browser has been launched, so a launch failure
                // leaves no fetch pending and starts no polling.
                var token = StageLink.Common.Security.LicenseFetchToken.Generate();
                var url = $"https://www.vendor.example/api/stagelink_buy.php?fp={_licenseManager.MachineId}&lang={lang}&th={StageLink.Common.Security.LicenseFetchToken.Hash(token)}";
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                _licenseFetchToken = token;
                StartLicenseFetchPolling();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Loc.F("msg.browserFailed", ex.Message), Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        _btnActivateByEmail.Click += (_, _) =>
        {
            // Polling starts only when the activation dialog returns OK; a cancelled dialog
            // discards the generated token.
            var token = StageLink.Common.Security.LicenseFetchToken.Generate();
            using var dialog = new LicenseActivationForm(_licenseManager.MachineId, StageLink.Common.Security.LicenseFetchToken.Hash(token));
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _licenseFetchToken = token;
                StartLicenseFetchPolling(Loc.T("btn.verifyingLicense"), "msg.licenseNotReceivedAfterActivation");
            }
        };
        _btnPairingEmailSetup.Click += (_, _) =>
        {
            var license = _licenseManager.License;
            // Nothing happens without a loaded license; UpdateLicenseStatusLabel shows this button
            // only when a license exists.
            if (license is null) return;
            using var dialog = new PairingEmailSetupForm(license);
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                UpdateLicenseStatusLabel();
                MessageBox.Show(this, Loc.T("msg.pairingEmail.done"), Loc.T("dlg.pairingEmail.title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        // Each tick runs one poll; PollLicenseFetchAsync stops the timer itself when a license
        // arrives or the attempts run out.
        _licenseFetchTimer.Tick += async (_, _) => await PollLicenseFetchAsync();
        // The stored values are applied before the CheckedChanged handlers are attached, so
        // loading them does not save settings again or toggle auto-start.
        _chkTooltips.Checked = _settings.TooltipsEnabled;
        _toolTip.Active = _chkTooltips.Checked;
        _chkTooltips.CheckedChanged += (_, _) =>
        {
            _toolTip.Active = _chkTooltips.Checked;
            _settings.TooltipsEnabled = _chkTooltips.Checked;
            _settings.Save();
        };

        _chkAutoStart.Checked = _settings.AutoStartOnBoot;
        if (_settings.AutoStartOnBoot)
        {
            // Auto-start is enabled again on every launch while the setting is on.
            AutoStartSetup.Enable();
        }

        _chkAutoStart.CheckedChanged += (_, _) =>
        {
            _settings.AutoStartOnBoot = _chkAutoStart.Checked;
            _settings.Save();
            if (_chkAutoStart.Checked)
            {
                AutoStartSetup.Enable();
            }
            else
            {
                AutoStartSetup.Disable();
            }
        };

        // Attached after the initial SelectedItem is set, so startup never prompts; the equality
        // check also ignores picking the language that is already saved.
        _cmbLanguage.SelectedIndexChanged += (_, _) =>
        {
            if (_cmbLanguage.SelectedItem is not LanguageItem item) return;
            var code = item.Value is null ? "" : LanguageInfo.Code(item.Value.Value);
            if (code == _settings.Language) return;
            _settings.Language = code;
            _settings.Save();
            // The new language is saved before the prompt, so answering No still applies it at the
            // next launch.
            if (MessageBox.Show(this, Loc.T("lang.restartPrompt"), Loc.T("lang.restartTitle"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // On Yes, a new instance of the entry assembly is started (errors ignored) and
                // this one exits.
                var exe = System.Reflection.Assembly.GetEntryAssembly()?.Location;
                if (exe is not null) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            }
            catch { }
            Application.Exit();
        };

        _btnToggleDiagnostics.Click += (_, _) => WriteDiagnosticReport();

        // Status texts are only stored here and shown through the diagnostic report.
        _service.StatusChanged += (_, text) => BeginInvoke(new Action(() =>
        {
            _encoderStatusText = Loc.F("diag.encoder.value", text);
        }));

        _audioService.StatusChanged += (_, text) => BeginInvoke(new Action(() =>
        {
            _audioStatusText = Loc.F("audio.status", text);
        }));

        // The demo session counter is recorded first, so the mode checked just after already
        // counts this connection.
        _service.ClientConnected += (_, ep) => BeginInvoke(new Action(() =>
        {
            _videoConnected = true;
            UpdateConnectionSummary();
            _licenseManager.RecordDemoSessionStart();
            UpdateLicenseStatusLabel();
            if (_licenseManager.Mode == LicenseMode.DemoExhausted)
            {
                // In exhausted demo mode the new video client is dropped right away and a warning
                // is shown.
                _service.DisconnectAllVideoClients();
                MessageBox.Show(this, Loc.T("msg.demoExhausted"), Loc.T("msgTitle.trial"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (_licenseManager.Mode == LicenseMode.DemoSessionLimited)
            {
                // Starts the clock for _sessionLimitTimer; other modes leave it null and the timer
                // does nothing.
                _sessionStartedAt = DateTime.UtcNow;
            }
        }));

        _service.ClientDisconnected += (_, _) => BeginInvoke(new Action(() =>
        {
            _videoConnected = false;
            // Clearing the start time stops the session-limit timer's reminders and cutoff for
            // this session.
            _sessionStartedAt = null;
            UpdateConnectionSummary();
        }));

        _service.PerfSampled += (_, snap) => BeginInvoke(new Action(() =>
        {
            _perfText = Loc.F("diag.perf.value", snap.CpuPercent.ToString("0.0"), snap.MemoryMb.ToString("0.0"), snap.CapturedFps.ToString("0.0"));
        }));

        // Set once the Control is paired, as ClientDisconnected is raised only for a paired one.
        _controlServer.ClientAuthorized += (_, ep) => BeginInvoke(new Action(() =>
        {
            _controlConnected = true;
            UpdateConnectionSummary();
        }));

        _controlServer.ClientDisconnected += (_, _) => BeginInvoke(new Action(() =>
        {
            _controlConnected = false;
            UpdateConnectionSummary();
        }));

        // Not sent through BeginInvoke, so the streaming service gets the new frame rate and
        // bitrate on whatever thread raises the event.
        _controlServer.SettingsChanged += (_, s) => _service.UpdateSettings(s.Fps, s.BitrateBps);

        // Active/desactive la capture video, l'audio et le suivi du curseur selon l'etat de la session.
        _service.ClientConnected += (_, _) => _session.ChannelConnected("video");
        _service.ClientDisconnected += (_, _) => _session.ChannelDisconnected("video");
        _audioService.ClientConnected += (_, _) => _session.ChannelConnected("audio");
        _audioService.ClientDisconnected += (_, _) => _session.ChannelDisconnected("audio");
        _controlServer.ClientAuthorized += (_, _) => _session.ChannelConnected("control");
        _controlServer.ClientDisconnected += (_, _) => _session.ChannelDisconnected("control");
        // These session handlers, like the channel ones above, are not marshalled to the UI
        // thread; they call the services directly.
        _session.SessionStarted += (_, _) =>
        {
            _service.StartActiveResources();
            _audioService.StartActiveResources();
            _controlServer.StartCursorWatcher();
        };
        _session.SessionEnded += (_, _) =>
        {
            _service.StopActiveResources();
            _audioService.StopActiveResources();
            _controlServer.StopCursorWatcher();
        };
        // Keeps the control server's captured size in step with the video capture size.
        _service.CaptureSizeChanged += (_, size) => _controlServer.SetCapturedSize(size.Width, size.Height);

        // The bytes are decoded as UTF-8, handed to the push sender and then put on the local
        // clipboard. This runs on the UI thread through BeginInvoke, and clipboard errors are
        // swallowed.
        _controlServer.ClipboardTextReceived += (_, payload) => BeginInvoke(new Action(() =>
        {
            try
            {
                var text = System.Text.Encoding.UTF8.GetString(payload);
                _clipboardPush.NoteRemoteText(text);
                System.Windows.Forms.Clipboard.SetText(text);
            }
            catch
            {
            }
        }));

        _fileTransfer.FilePasteRequested += (_, info) => BeginInvoke(new Action(() =>
        {
            // A path is added only once, so a repeated notice for the same temp file does not
            // paste it twice.
            if (!_pasteBatch.Contains(info.TempFilePath)) _pasteBatch.Add(info.TempFilePath);
            // Le collage n'a lieu qu'une fois tous les fichiers du lot recus (Remaining == 0).
            _lblFileTransfer.Text = Loc.F("filetransfer.received", info.SourceDescription, FormatFileSize(info.FileSize), info.Md5Hash, DateTime.Now.ToString("HH:mm:ss"));
            // Example: three files arrive with Remaining 2, 1 and 0; only the third notice pastes
            // all three paths, after which the batch is emptied.
            if (info.Remaining == 0) { PerformPaste(_pasteBatch); _pasteBatch.Clear(); }
        }));

        _fileTransfer.FileReceiveFailed += (_, info) => BeginInvoke(new Action(() =>
        {
            _lblFileTransfer.Text = Loc.F("filetransfer.failed", info.FileName);
            MessageBox.Show(this, Loc.F("msg.fileTransferFailed", info.FileName, info.Message), Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }));

        _clipboardPush.FilePushing += (_, fileName) => BeginInvoke(new Action(() =>
        {
            // The suffix adds the number of files still queued when there are any.
            _lblFileTransfer.Text = Loc.F("filetransfer.pushing", fileName) + ClipboardPushQueueSuffix();
        }));

        _clipboardPush.FilePushed += (_, fileName) => BeginInvoke(new Action(() =>
        {
            _lblFileTransfer.Text = Loc.F("filetransfer.pushed", fileName, DateTime.Now.ToString("HH:mm:ss")) + ClipboardPushQueueSuffix();
        }));

        _clipboardPush.FilePushFailed += (_, error) => BeginInvoke(new Action(() =>
        {
            _lblFileTransfer.Text = Loc.F("filetransfer.pushFailed", error) + ClipboardPushQueueSuffix();
            // Failed pushes are also written to the startup log.
            StartupLog.Mark(@"filetransfer: ECHEC envoi vers client - " + error);
        }));

        _discovery.RequestReceived += (_, ep) => BeginInvoke(new Action(() =>
        {
            _discoveryText = Loc.F("diag.discovery.value", ep, DateTime.Now.ToString("HH:mm:ss"));
        }));

        _pairing.PendingCodeChanged += (_, code) => BeginInvoke(new Action(() =>
        {
            // A null code shows the localized "none" text and switches the label back to the muted
            // layout.
            _lblPairingCode.Text = code ?? Loc.T("pairing.none");
            LayoutPairingLabels(code is not null);
            // A new or cleared code wipes any earlier pairing email status.
            SetPairingEmailStatus(null);
        }));

        _pairingEmail.StatusChanged += (_, status) => BeginInvoke(new Action(() => SetPairingEmailStatus(status)));

        // Refreshes the list so a newly paired device shows up.
        _pairing.DeviceAuthorized += (_, _) => BeginInvoke(new Action(RefreshDeviceList));

        _btnNewCode.Click += (_, _) =>
        {
            // After asking for a new code, the manual request is reported to the pairing email
            // service.
            _pairing.RequestNewCode();
            _pairingEmail.ReportManualRequestState();
        };

        _btnRevoke.Click += (_, _) =>
        {
            if (_lstDevices.SelectedItem is not DeviceListItem item)
            {
                MessageBox.Show(this, Loc.T("msg.selectDeviceFirst"), Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var id = item.Device.DeviceId;
            // Checked before revoking, so the message can say whether the device was still stored
            // or already gone.
            var existed = _pairing.Store.List().Any(d => d.DeviceId == id);
            _pairing.Store.Revoke(id);
            // Revoking the stored device does not close live connections by itself here, so each
            // of the three channels is told to drop the device.
            _controlServer.DisconnectDevice(id);
            _service.DisconnectDevice(id);
            _audioService.DisconnectDevice(id);

            RefreshDeviceList();
            MessageBox.Show(
                this,
                existed
                    ? Loc.F("msg.deviceRevoked", item.Device.DeviceName)
                    : Loc.T("msg.deviceAlreadyGone"),
                Loc.T("msgTitle"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        };

        RefreshDeviceList();

        _refreshTimer.Tick += (_, _) =>
        {
            var stats = _service.GetStats();
            // Bytes are shown in MiB with one decimal: 5,242,880 bytes → 5,242,880 / 1024 / 1024 =
            // "5.0".
            _statsText = Loc.F("diag.stats.value", stats.FramesSent, (stats.BytesSent / 1024.0 / 1024.0).ToString("0.0"), stats.AverageFrameKb.ToString("0.0"), stats.LastEncodeMfMs.ToString("0.0"), stats.LastEncodeConvertMs.ToString("0.0"), stats.LastSendMs.ToString("0.0"));

            // Runs the interface scan and the Wi-Fi name lookup on every tick; the label text is
            // set only when the result differs.
            var ipText = ComputeServerIpText();
            if (ipText != _lblServerIp.Text)
            {
                _lblServerIp.Text = ipText;
            }
            // Refitting every second picks up size changes of rows whose text changed since the
            // last tick.
            FitWindowToContent();
        };

        _sessionLimitTimer.Tick += (_, _) =>
        {
            // Returns at once outside a demo-limited video session.
            if (_sessionStartedAt is not DateTime started) return;
            var elapsed = DateTime.UtcNow - started;
            var limit = TimeSpan.FromMinutes(_licenseManager.SessionLimitMinutes);
            var remaining = limit - elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                // Cleared before the modal box, so the timer ticks that run while it is open
                // return immediately instead of stacking more boxes.
                _sessionStartedAt = null;
                _service.DisconnectAllVideoClients();
                MessageBox.Show(this, _licenseManager.DemoNagMessage, Loc.T("msgTitle.trial"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if ((DateTime.UtcNow - _lastNagShownAt) > TimeSpan.FromMinutes(5))
            {
                // Stamped before showing the box for the same reason as above: ticks during the
                // modal do not open another one.
                _lastNagShownAt = DateTime.UtcNow;
                MessageBox.Show(this, _licenseManager.DemoNagMessage + "\n\n" + Loc.F("msg.timeRemaining", remaining.Minutes), Loc.T("msgTitle.trial"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
        _sessionLimitTimer.Start();

        _licensePingTimer.Tick += async (_, _) => await PingLicenseServerAsync();
        _licensePingTimer.Start();
        UpdateLicenseStatusLabel();

        StartupLog.Mark("ServerForm ctor: fin (fenetre prete, en attente de l'evenement Load)");

        Load += (_, _) =>
        {
            StartupLog.Mark("evenement Load: debut");
            FitWindowToContent();
            StartServices();
            StartupLog.Mark("evenement Load: fin (fenetre visible a partir d'ici)");
            // The first ping is started without awaiting it, so the Load handler returns while the
            // ping runs.
            _ = PingLicenseServerAsync();
        };
        Resize += (_, _) => LayoutMainPanelRows();
        // Timers are stopped before the services are disposed, so no later tick reaches a disposed
        // service.
        FormClosing += (_, _) =>
        {
            _refreshTimer.Stop();
            _sessionLimitTimer.Stop();
            _licensePingTimer.Stop();
            _licenseFetchTimer.Stop();
            _service.Dispose();
            _audioService.Dispose();
            _controlServer.Dispose();
            _fileTransfer.Dispose();
            _clipboardPush.Dispose();
            _discovery.Dispose();
            _pairing.Dispose();
        };
    }

    private async Task PingLicenseServerAsync()
    {
        // The mode is read before the ping, so the disconnect and warning happen only when this
        // ping moves the license into Revoked, not on every later ping.
        var wasRevoked = _licenseManager.Mode == LicenseMode.Revoked;
        await _licenseManager.PingServerAsync(BuildTag);
        UpdateLicenseStatusLabel();
        // The last ping status from LicensePingClient is kept for the diagnostic report.
        _pingDiagText = Loc.F("diag.ping.value", LicensePingClient.LastStatus);
        if (_licenseManager.Mode == LicenseMode.Revoked && !wasRevoked)
        {
            // Licence revoquee en cours de session : on coupe le flux video sans attendre la deconnexion.
            _service.DisconnectAllVideoClients();
            MessageBox.Show(this, Loc.T("msg.revokedDuringSession"), Loc.T("msgTitle.licenseBlocked"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Starts a new polling run: it resets the attempt count, picks the timeout message, and
    /// disables both buttons until the run ends. The buy button shows the waiting label even when
    /// the run came from email activation.
    /// </summary>
    private void StartLicenseFetchPolling(string? waitingLabel = null, string? timeoutMessageKey = null)
    {
        _licenseFetchAttempts = 0;
        _licenseFetchTimeoutMessageKey = timeoutMessageKey ?? "msg.licenseNotReceived";
        _btnBuyLicense.Enabled = false;
        _btnBuyLicense.Text = waitingLabel ?? Loc.T("btn.waitingPayment");
        _btnActivateByEmail.Enabled = false;
        _licenseFetchTimer.Start();
    }

    private async Task PollLicenseFetchAsync()
    {
        // Counted before the request, so the 150th tick is the last one.
        _licenseFetchAttempts++;
        var license = _licenseFetchToken is not null
            ? await LicenseFetchClient.TryFetchReadyLicenseJsonAsync(_licenseManager.MachineId, _licenseFetchToken)
            : new LicenseFetchClient.FetchResult(null, true);
        var responseJson = license.LicenseJson;
        // A terminal answer from the fetch client forces the counter to the limit, so the timeout
        // branch below runs now unless a license came back too.
        if (license.Terminal) _licenseFetchAttempts = LicenseFetchMaxAttempts;
        if (responseJson is not null)
        {
            _licenseFetchTimer.Stop();
            _licenseFetchToken = null;
            try
            {
                var path = Path.Combine(AppDataPaths.DataDirectory, "stagelink.stagelicense");
                // Written to a .tmp file first and then moved over the license file, so the
                // license file is replaced in one step instead of being rewritten in place.
                var tmp = path + ".tmp"; File.WriteAllText(tmp, responseJson); File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Loc.F("msg.licenseSaveFailed", ex.Message), Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // The license manager reloads after the save attempt, and the buttons are restored
            // whether or not the save succeeded.
            _licenseManager.Refresh();
            UpdateLicenseStatusLabel();
            _btnBuyLicense.Enabled = true;
            _btnBuyLicense.Text = Loc.T("btn.buyLicense");
            _btnActivateByEmail.Enabled = true;
            MessageBox.Show(this, Loc.T("msg.licenseActivated"), Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Example: 150 ticks with no license and no terminal answer, 150 × 4 s = 10 minutes, end
        // polling and show the message for this run.
        if (_licenseFetchAttempts >= LicenseFetchMaxAttempts)
        {
            _licenseFetchTimer.Stop();
            _licenseFetchToken = null;
            _btnBuyLicense.Enabled = true;
            _btnBuyLicense.Text = Loc.T("btn.buyLicense");
            _btnActivateByEmail.Enabled = true;
            MessageBox.Show(this, Loc.T(_licenseFetchTimeoutMessageKey), Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void UpdateLicenseStatusLabel()
    {
        (_lblLicenseStatus.Text, _lblLicenseStatus.ForeColor) = _licenseManager.Mode switch
        {
            LicenseMode.Licensed => (Loc.T("license.active"), Theme.Accent2),
            LicenseMode.LicensedWarning => (Loc.F("license.warning", _licenseManager.DaysUntilBlock), Theme.Danger),
            LicenseMode.LicensedBlocked => (Loc.T("license.blocked"), Theme.Danger),
            LicenseMode.DemoActive => (Loc.F("license.demoActive", _licenseManager.TrialDaysRemaining), Theme.Accent),
            LicenseMode.DemoSessionLimited => (Loc.F("license.demoLimited", _licenseManager.SessionLimitMinutes), Theme.Danger),
            LicenseMode.DemoExhausted => (Loc.T("license.demoExhausted"), Theme.Danger),
            LicenseMode.Revoked => (Loc.T("license.revoked"), Theme.Danger),
            _ => ("", Theme.Text),
        };
        _licenseDiagText = _licenseManager.DiagnosticInfo is not null ? Loc.F("diag.license.value", _licenseManager.DiagnosticInfo) : Loc.T("diag.license.none");
        // The fingerprint, buy and activate controls are hidden only in Licensed mode, so they
        // stay visible in the warning, blocked, demo and revoked modes.
        _fingerprintPanel.Visible = _licenseManager.Mode != LicenseMode.Licensed;
        _btnBuyLicense.Visible = _licenseManager.Mode != LicenseMode.Licensed;
        _btnActivateByEmail.Visible = _licenseManager.Mode != LicenseMode.Licensed;
        var license = _licenseManager.License;
        // The pairing email setup button appears only with a loaded license, in Licensed or
        // LicensedWarning mode, and when no pairing email is registered for that license yet.
        var showPairingEmailSetup = license is not null
            && _licenseManager.Mode is LicenseMode.Licensed or LicenseMode.LicensedWarning
            && !PairingEmailRegistration.IsRegistered(license);
        _btnPairingEmailSetup.Visible = showPairingEmailSetup;
        // It gets a 10 px left gap only when the buy and activate buttons sit before it in the
        // same row.
        _btnPairingEmailSetup.Margin = new Padding(_licenseManager.Mode != LicenseMode.Licensed ? 10 : 0, 0, 0, 0);
        // The whole actions row is hidden when licensed with nothing to set up, so it takes no
        // vertical space.
        _licenseActionsRow.Visible = _licenseManager.Mode != LicenseMode.Licensed || showPairingEmailSetup;
        FitWindowToContent();
    }

    /// <summary>
    /// Stacks the visible host card rows top to bottom and centres each one. Example: card width
    /// 387 with 20 px side padding gives 347 px of content, so a 200 px row goes at x = 20 + (347 −
    /// 200) / 2 = 93.
    /// </summary>
    private void LayoutHostCardRows()
    {
        int contentWidth = _hostCard.ClientSize.Width - _hostCard.Padding.Horizontal;
        var y = _hostCard.Padding.Top;
        foreach (Control row in _hostCard.Controls)
        {
            if (!row.Visible) continue;
            y += row.Margin.Top;
            var x = _hostCard.Padding.Left + Math.Max(0, (contentWidth - row.Width) / 2);
            row.Location = new Point(x, y);
            y += row.Height + row.Margin.Bottom;
        }
    }

    private void SetPairingEmailStatus(PairingEmailService.PairingEmailStatus? status)
    {
        var text = status switch
        {
            PairingEmailService.PairingEmailStatus.Sending => Loc.T("msg.pairingEmail.sending"),
            PairingEmailService.PairingEmailStatus.Sent => Loc.T("msg.pairingEmail.sent"),
            PairingEmailService.PairingEmailStatus.RateLimited => Loc.T("msg.pairingEmail.rateLimited"),
            PairingEmailService.PairingEmailStatus.Unavailable => Loc.T("msg.pairingEmail.unavailable"),
            PairingEmailService.PairingEmailStatus.NotActivated => Loc.T("msg.pairingEmail.notActivated"),
            _ => "",
        };
        // Unchanged text returns early to avoid refitting the whole window.
        if (_lblPairingEmailStatus.Text == text) return;
        _lblPairingEmailStatus.Text = text;
        FitWindowToContent();
    }

    /// <summary>Taille-cible de la carte « État de l'hôte » pour contenir ses éléments visibles.</summary>
    private Size MeasureHostCardContent()
    {
        // Only visible rows count, so hidden rows add neither height nor margins.
        var rows = _hostCard.Controls.Cast<Control>().Where(c => c.Visible).ToArray();
        if (rows.Length == 0) return new Size(MainRowWidth, _hostCard.Padding.Vertical);
        var height = _hostCard.Padding.Vertical + rows.Sum(r => r.Margin.Top + r.Height + r.Margin.Bottom);
        return new Size(MainRowWidth, height);
    }

    private void FitHostCardToContent()
    {
        _hostCard.Size = MeasureHostCardContent();
        // The width is fixed to MainRowWidth whatever was measured; only the measured height is
        // used.
        _hostCard.Width = MainRowWidth;
        LayoutHostCardRows();
    }

    /// <summary>Like LayoutHostCardRows() for _authorizedDevicesCard</summary>
    private void LayoutAuthorizedDevicesCardRows()
    {
        int contentWidth = _authorizedDevicesCard.ClientSize.Width - _authorizedDevicesCard.Padding.Horizontal;
        var y = _authorizedDevicesCard.Padding.Top;
        foreach (Control row in _authorizedDevicesCard.Controls)
        {
            if (!row.Visible) continue;
            y += row.Margin.Top;
            var x = _authorizedDevicesCard.Padding.Left + Math.Max(0, (contentWidth - row.Width) / 2);
            row.Location = new Point(x, y);
            y += row.Height + row.Margin.Bottom;
        }
    }

    /// <summary>Like MeasureHostCardContent() for _authorizedDevicesCard; the device list is ignored
    /// for the width, which is at least _hostCard.Width.</summary>
    private Size MeasureAuthorizedDevicesCardContent()
    {
        var rows = _authorizedDevicesCard.Controls.Cast<Control>().Where(c => c.Visible).ToArray();
        if (rows.Length == 0) return new Size(_authorizedDevicesCard.Padding.Horizontal, _authorizedDevicesCard.Padding.Vertical);
        var otherRows = rows.Where(r => r != _lstDevices);
        var widestOtherRow = otherRows.Select(r => r.Width).DefaultIfEmpty(0).Max();
        var contentWidth = Math.Max(_hostCard.Width, widestOtherRow + _authorizedDevicesCard.Padding.Horizontal);
        var height = _authorizedDevicesCard.Padding.Vertical + rows.Sum(r => r.Margin.Top + r.Height + r.Margin.Bottom);
        return new Size(contentWidth, height);
    }

    private void FitAuthorizedDevicesCardToContent()
    {
        _authorizedDevicesCard.Size = MeasureAuthorizedDevicesCardContent();
        _authorizedDevicesCard.Width = MainRowWidth;
        // The list fills the card's inner width: 387 − 2 × 20 = 347 px.
        _lstDevices.Width = Math.Max(1, _authorizedDevicesCard.ClientSize.Width - _authorizedDevicesCard.Padding.Horizontal);
        LayoutAuthorizedDevicesCardRows();
    }

    private void LayoutLicenseZoneRows()
    {
        int contentWidth = _licenseZone.ClientSize.Width - _licenseZone.Padding.Horizontal;
        var y = _licenseZone.Padding.Top;
        foreach (Control row in _licenseZone.Controls)
        {
            if (!row.Visible) continue;
            y += row.Margin.Top;
            var x = _licenseZone.Padding.Left + Math.Max(0, (contentWidth - row.Width) / 2);
            row.Location = new Point(x, y);
            y += row.Height + row.Margin.Bottom;
        }
    }

    /// <summary>Like MeasureHostCardContent() for _licenseZone (license status, actions and fingerprint).</summary>
    private Size MeasureLicenseZoneContent()
    {
        var rows = _licenseZone.Controls.Cast<Control>().Where(c => c.Visible).ToArray();
        if (rows.Length == 0) return new Size(_licenseZone.Padding.Horizontal, _licenseZone.Padding.Vertical);
        // Unlike the cards, the license zone is as wide as its widest visible row plus padding.
        var width = rows.Max(r => r.Width) + _licenseZone.Padding.Horizontal;
        var height = _licenseZone.Padding.Vertical + rows.Sum(r => r.Margin.Top + r.Height + r.Margin.Bottom);
        return new Size(width, height);
    }

    private void FitLicenseZoneToContent()
    {
        _licenseZone.Size = MeasureLicenseZoneContent();
        LayoutLicenseZoneRows();
    }

    private void LayoutFooterZoneRows()
    {
        int contentWidth = _footerZone.ClientSize.Width - _footerZone.Padding.Horizontal;
        var y = _footerZone.Padding.Top;
        foreach (Control row in _footerZone.Controls)
        {
            if (!row.Visible) continue;
            y += row.Margin.Top;
            var x = _footerZone.Padding.Left + Math.Max(0, (contentWidth - row.Width) / 2);
            row.Location = new Point(x, y);
            y += row.Height + row.Margin.Bottom;
        }
    }

    /// <summary>Comme MeasureHostCardContent() ; le separateur n'entre pas dans le calcul de la largeur.</summary>
    private Size MeasureFooterZoneContent()
    {
        var rows = _footerZone.Controls.Cast<Control>().Where(c => c.Visible).ToArray();
        if (rows.Length == 0) return new Size(_footerZone.Padding.Horizontal, _footerZone.Padding.Vertical);
        var widestContentRow = rows.Where(r => r != _footerDivider).Select(r => r.Width).DefaultIfEmpty(0).Max();
        var contentWidth = Math.Max(_hostCard.Width, widestContentRow + _footerZone.Padding.Horizontal);
        var height = _footerZone.Padding.Vertical + rows.Sum(r => r.Margin.Top + r.Height + r.Margin.Bottom);
        return new Size(contentWidth, height);
    }

    private void FitFooterZoneToContent()
    {
        _footerZone.Size = MeasureFooterZoneContent();
        // The divider line spans the footer's inner width.
        _footerDivider.Width = Math.Max(1, _footerZone.ClientSize.Width - _footerZone.Padding.Horizontal);
        LayoutFooterZoneRows();
    }

    /// <summary>
    /// The zones are sized first because MeasureMainPanelContent reads their sizes. The host card
    /// comes before the devices card and footer because their measurements read _hostCard.Width.
    /// </summary>
    private void FitWindowToContent()
    {
        FitLicenseZoneToContent();
        FitHostCardToContent();
        FitAuthorizedDevicesCardToContent();
        FitFooterZoneToContent();
        var mainSize = MeasureMainPanelContent();
        // La fenetre ne depasse pas 90 % de la zone de travail de l'ecran ; le reste defile.
        var screen = Screen.FromControl(this).WorkingArea;
        // The header is docked outside _mainPanel, so its 78 px are added to the height. Example:
        // on a 1920×1040 working area the window is capped at 1728×936.
        var target = new Size(
            Math.Min(mainSize.Width, (int)(screen.Width * 0.9)),
            Math.Min(mainSize.Height + HeaderPanelHeight, (int)(screen.Height * 0.9)));
        // ClientSize is set only when it changes, so the per-second refit does not resize the
        // window each time.
        if (ClientSize != target)
        {
            ClientSize = target;
        }

        // Also runs when the size did not change, because a row's height may have changed without
        // a resize.
        LayoutMainPanelRows();
    }

    private void LayoutMainPanelRows()
    {
        // Same centring stack as the card layouts, applied to the zones of the main panel.
        int contentWidth = _mainPanel.ClientSize.Width - _mainPanel.Padding.Horizontal;
        var y = _mainPanel.Padding.Top;
        foreach (Control row in _mainPanel.Controls)
        {
            if (!row.Visible) continue;
            y += row.Margin.Top;
            var x = _mainPanel.Padding.Left + Math.Max(0, (contentWidth - row.Width) / 2);
            row.Location = new Point(x, y);
            y += row.Height + row.Margin.Bottom;
        }

        // Width 0 requests no horizontal scrolling; the height lets _mainPanel scroll when the
        // window was capped below its content.
        _mainPanel.AutoScrollMinSize = new Size(0, y + _mainPanel.Padding.Bottom);
    }

    private Size MeasureMainPanelContent()
    {
        var rows = _mainPanel.Controls.Cast<Control>().Where(c => c.Visible).ToArray();
        if (rows.Length == 0) return new Size(_mainPanel.Padding.Horizontal, _mainPanel.Padding.Vertical);
        // Example: a widest row of 387 plus 16 + 16 padding gives 419.
        var width = rows.Max(r => r.Width) + _mainPanel.Padding.Horizontal;
        var height = _mainPanel.Padding.Vertical + rows.Sum(r => r.Margin.Top + r.Height + r.Margin.Bottom);
        return new Size(width, height);
    }

    private void UpdateConnectionSummary()
    {
        // Both channels give "connected", one gives "partial", none gives "waiting"; the accent
        // colour is used only for the fully connected state.
        _lblConnectionSummary.Text = _videoConnected && _controlConnected
            ? Loc.T("status.connected")
            : (_videoConnected || _controlConnected) ? Loc.T("status.partial") : Loc.T("status.waiting");
        _lblConnectionSummary.ForeColor = _videoConnected && _controlConnected ? Theme.Accent2 : Theme.Text;
    }

    private void WriteDiagnosticReport()
    {
        try
        {
            var path = Path.Combine(AppDataPaths.DataDirectory, "diag.txt");
            // The report holds the build tag, the local time, the connection summary and every
            // cached diagnostic string in a fixed order. The file is overwritten each time.
            var text = string.Join(Environment.NewLine,
                $"StageLink Server [{BuildTag}] - {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                "",
                _lblConnectionSummary.Text,
                _portsText,
                "",
                _encoderStatusText,
                _audioStatusText,
                _statsText,
                _perfText,
                _logFileText,
                _discoveryText,
                _licenseDiagText,
                _pingDiagText
            );
            File.WriteAllText(path, text);
            MessageBox.Show(this, Loc.F("msg.diagnosticSaved", path), Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.F("msg.diagnosticSaveFailed", ex.Message), Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void RefreshDeviceList()
    {
        // Rebuilt from the store on each call, which also clears the selection.
        _lstDevices.Items.Clear();
        foreach (var d in _pairing.Store.List())
        {
            _lstDevices.Items.Add(new DeviceListItem(d));
        }
    }

    private void TrySetIcon()
    {
        try
        {
            // A missing or unreadable icon file is ignored and the window keeps the default icon.
            Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "stagelink.ico"));
        }
        catch
        {
        }
    }

    private static string ComputeServerIpText()
    {
        var addresses = GetLocalIPv4Addresses();
        string text;
        // With no usable address, the prefix and the "not found" text share one line; otherwise
        // the prefix is trimmed and each address goes on its own line, indented two spaces, with
        // its adapter category.
        if (addresses.Count == 0)
        {
            text = Loc.T("ip.prefix") + Loc.T("ip.notFound");
        }
        else
        {
            var lines = addresses.Select(a => $"  {CategoryLabel(a.Category)} : {a.Address}");
            text = Loc.T("ip.prefix").TrimEnd() + "\n" + string.Join("\n", lines);
        }

        // The Wi-Fi name line is added only when netsh reports one.
        var wifi = GetWifiNetworkName();
        if (wifi is not null)
        {
            text += "\n" + Loc.F("wifi.name", wifi);
        }

        return text;
    }

    private static string CategoryLabel(NetworkAdapterCategory category) => category switch
    {
        NetworkAdapterCategory.Ethernet => Loc.T("net.ethernet"),
        NetworkAdapterCategory.WiFi => Loc.T("net.wifi"),
        NetworkAdapterCategory.Hotspot => Loc.T("net.hotspot"),
        _ => Loc.T("net.other"),
    };

    /// <summary>
    /// One usable IPv4 address with the category of its adapter.
    /// </summary>
    private sealed record LocalIpv4(NetworkAdapterCategory Category, string Address);

    private static List<LocalIpv4> GetLocalIPv4Addresses()
    {
        var results = new List<LocalIpv4>();
        var diagnostics = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are not up, and loopback interfaces, are skipped.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                var category = NetworkInterfaceClassifier.Classify(nic.Name, nic.Description, nic.NetworkInterfaceType);
                // Virtual and VPN adapters (Excluded) are logged and skipped without reading their
                // addresses.
                if (category == NetworkAdapterCategory.Excluded)
                {
                    diagnostics.Add($"ignoree (virtualisation/VPN) - nom \"{nic.Name}\", description \"{nic.Description}\"");
                    continue;
                }

                foreach (var binding in nic.GetIPProperties().UnicastAddresses)
                {
                    // Only IPv4 addresses are kept, and self-assigned link-local ones are dropped.
                    if (binding.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IsApipa(binding.Address)) continue;
                    var addr = binding.Address.ToString();
                    // The category can change once the address is known.
                    var refined = NetworkInterfaceClassifier.RefineWithAddress(category, addr);
                    diagnostics.Add($"retenue [{refined}] - nom \"{nic.Name}\", description \"{nic.Description}\", adresse {addr}");
                    results.Add(new LocalIpv4(refined, addr));
                }
            }

            // Journalise uniquement quand la liste des interfaces change.
            var diagnosticLine = string.Join(" | ", diagnostics);
            if (diagnosticLine != _lastLoggedIpDiagnostic)
            {
                _lastLoggedIpDiagnostic = diagnosticLine;
                StartupLog.Mark("ip: interfaces reseau - " + diagnosticLine);
            }
        }
        catch
        {
        }

        return results;
    }

    private static bool IsApipa(System.Net.IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return bytes.Length == 4 && bytes[0] == 169 && bytes[1] == 254;
    }

    private static string? GetWifiNetworkName()
    {
        try
        {
            // Runs netsh without a window and reads its standard output to find the connected
            // wireless network's name.
            var psi = new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = "wlan show interfaces",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc is null) return null;

            var output = proc.StandardOutput.ReadToEnd();
            // The output is read to the end first, then the exit is awaited for at most 3 seconds.
            proc.WaitForExit(3000);

            foreach (var rawLine in output.Split('\n'))
            {
                // Splitting on '\n' leaves a trailing '\r' on each line, which Trim removes.
                var line = rawLine.Trim();
                // Ligne "SSID" exacte ("BSSID" ignoree).
                if (line.StartsWith("SSID", StringComparison.OrdinalIgnoreCase)
                    && !line.StartsWith("BSSID", StringComparison.OrdinalIgnoreCase))
                {
                    var colonIndex = line.IndexOf(':');
                    if (colonIndex >= 0)
                    {
                        // Everything after the first colon is taken, so a name that contains
                        // colons stays whole; for "SSID : Studio" the result is "Studio".
                        var name = line[(colonIndex + 1)..].Trim();
                        if (name.Length > 0) return name;
                    }
                }
            }
        }
        catch
        {
        }

        // Null when netsh cannot run, no SSID line has a value, or any exception occurs.
        return null;
    }

    /// <summary>Place les fichiers du lot dans le presse-papiers puis simule Ctrl+V.</summary>
    private void PerformPaste(IReadOnlyList<string> tempFilePaths)
    {
        try
        {
            var items = new System.Collections.Specialized.StringCollection();
            items.AddRange(tempFilePaths.ToArray());
            // The files go on the clipboard as a file drop list first, so the injected Ctrl+V
            // pastes them in the focused window.
            System.Windows.Forms.Clipboard.SetFileDropList(items);
            // Ctrl down, V down, V up, Ctrl up: V is pressed and released while Ctrl is held.
            InputInjector.Key((int)Keys.ControlKey, true);
            InputInjector.Key((int)Keys.V, true);
            InputInjector.Key((int)Keys.V, false);
            InputInjector.Key((int)Keys.ControlKey, false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Files of 1 MiB or more show in MB with one decimal; smaller ones show in KB rounded up,
    /// minimum 1. Examples: 3,145,728 → "3.0" MB; 1,500 → 1.46 → "2" KB; 0 → "1" KB.
    /// </summary>
    private static string FormatFileSize(long bytes) => bytes >= 1024L * 1024L
        ? Loc.F("filetransfer.sizeMb", (bytes / 1024.0 / 1024.0).ToString("0.0"))
        : Loc.F("filetransfer.sizeKb", Math.Max(1, Math.Ceiling(bytes / 1024.0)).ToString("0"));

    /// <summary>
    /// Empty when nothing is queued, so the status text gets no trailing part.
    /// </summary>
    private string ClipboardPushQueueSuffix() => _clipboardPush.QueueCount > 0
        ? " " + Loc.F("filetransfer.queued", _clipboardPush.QueueCount)
        : "";

    private void StartServices()
    {
        // In the blocked, revoked and exhausted-demo modes no service and no refresh timer is
        // started; the window stays open with only a warning.
        if (_licenseManager.Mode == LicenseMode.LicensedBlocked)
        {
            MessageBox.Show(this, Loc.T("msg.blockedOffline"), Loc.T("msgTitle.licenseBlocked"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_licenseManager.Mode == LicenseMode.Revoked)
        {
            MessageBox.Show(this, Loc.T("msg.revokedAtStart"), Loc.T("msgTitle.licenseBlocked"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_licenseManager.Mode == LicenseMode.DemoExhausted)
        {
            MessageBox.Show(this, Loc.T("msg.demoExhausted"), Loc.T("msgTitle.trial"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            StartupLog.Mark("StartServices: avant _service.Start() (listener video seul desormais)");
            _service.Start();
            StartupLog.Mark("StartServices: apres _service.Start()");
            // An optional test setting sets the video send buffer in KB: 256 → 256 × 1024 =
            // 262,144 bytes.
            if (ServerTestOnlySettings.SendBufferKb() is { } sendBufKb)
            {
                _service.SetSendBufferSize(sendBufKb * 1024);
            }
            _audioService.Start();
            _controlServer.Start();
            _fileTransfer.Start();
            _clipboardPush.Start();
            _discovery.Start();
            // The refresh timer starts last, so it only ticks once every service has started.
            _refreshTimer.Start();
            StartupLog.Mark("StartServices: tous les services demarres");
        }
        catch (Exception ex)
        {
            // A failure ends the sequence at that point: services started earlier keep running,
            // and the rest, including the refresh timer, do not start.
            MessageBox.Show(this, Loc.F("msg.startFailed", ex.ToString()), Loc.T("msgTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
