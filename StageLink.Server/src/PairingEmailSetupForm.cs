/*
 * Registers a pairing email in two steps: a request that has a code sent, then confirmation of the
 * six-digit code the user types. SetStep shows one group of controls at a time and resizes the
 * dialog to fit, while SetBusy locks input during each awaited call. Both handlers open a
 * ServerIdentity only for the length of the call, pass the license and a token that is cancelled
 * when the form closes, and turn failures into localized text through ErrorText. The dialog
 * returns OK only after a successful confirmation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using StageLink.Common.Localization;
using StageLink.Server.Security;

namespace StageLink.Server;

/// <summary>
/// Registers the pairing email: requests a code, then confirms the six-digit code
/// entered by the user.
/// </summary>
internal sealed class PairingEmailSetupForm : Form
{
    /// <summary>
    /// Intro shows the send-code controls and Code shows the code-entry controls; SetStep never
    /// shows both groups.
    /// </summary>
    private enum Step { Intro, Code }

    private readonly LicenseFile _license;
    /// <summary>
    /// Cancelled from FormClosing and passed to both registration calls, so a call still running
    /// when the dialog closes is abandoned rather than updating a dead form.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private readonly FlowLayoutPanel _root;
    private readonly Label _lblIntro;
    private readonly Button _btnSendCode;
    private readonly Label _lblIntroStatus;
    private readonly Label _lblCode;
    private readonly TextBox _txtCode;
    private readonly Button _btnConfirmCode;
    private readonly Label _lblCodeStatus;
    private readonly Button _btnCancel;

    public PairingEmailSetupForm(LicenseFile license)
    {
        _license = license;
        Text = Loc.T("dlg.pairingEmail.title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _root = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Padding = new Padding(16)
        };

        // A MaximumSize of width 340 and height 0 makes the AutoSize label wrap at 340 pixels
        // instead of widening the dialog.
        _lblIntro = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(340, 0), Text = Loc.T("lbl.pairingEmail.intro"), Margin = new Padding(0, 0, 0, 8) };

        _btnSendCode = new Button { Text = Loc.T("btn.pairingEmail.sendCode") };

        _lblIntroStatus = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(340, 0), Margin = new Padding(0, 6, 0, 0) };

        _lblCode = new Label { AutoSize = true, Text = Loc.T("lbl.activation.code") };
        // MaxLength of 6 matches the length check in OnConfirmCodeAsync.
        _txtCode = new TextBox { Width = 120, MaxLength = 6, Font = Theme.MonoFont, Margin = new Padding(0, 4, 0, 4) };
        _btnConfirmCode = new Button { Text = Loc.T("btn.activation.confirmCode") };
        _lblCodeStatus = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(340, 0), Margin = new Padding(0, 6, 0, 0) };

        _btnCancel = new Button { Text = Loc.T("btn.activation.cancel"), Margin = new Padding(0, 12, 0, 0) };

        _root.Controls.Add(_lblIntro);
        _root.Controls.Add(_btnSendCode);
        _root.Controls.Add(_lblIntroStatus);
        _root.Controls.Add(_lblCode);
        _root.Controls.Add(_txtCode);
        _root.Controls.Add(_btnConfirmCode);
        _root.Controls.Add(_lblCodeStatus);
        _root.Controls.Add(_btnCancel);
        Controls.Add(_root);

        Theme.ApplyDark(this);
        Theme.StylePrimaryButton(_btnSendCode);
        Theme.StylePrimaryButton(_btnConfirmCode);
        Theme.StyleSecondaryButton(_btnCancel);

        // Control characters such as Backspace pass through, and any other non-digit keystroke is
        // dropped by marking it handled.
        _txtCode.KeyPress += (_, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) { e.Handled = true; } };
        // Enter submits the code through the confirm button; SuppressKeyPress keeps the key from
        // reaching the text box.
        _txtCode.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _btnConfirmCode.PerformClick(); } };

        _btnSendCode.Click += async (_, _) => await OnSendCodeAsync();
        _btnConfirmCode.Click += async (_, _) => await OnConfirmCodeAsync();
        _btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        FormClosing += (_, _) => _cts.Cancel();

        SetStep(Step.Intro);
    }

    private void SetStep(Step step)
    {
        // Chained assignment gives all three controls the same visibility; the next line sets the
        // Code group to the opposite.
        _lblIntro.Visible = _btnSendCode.Visible = _lblIntroStatus.Visible = step == Step.Intro;
        _lblCode.Visible = _txtCode.Visible = _btnConfirmCode.Visible = _lblCodeStatus.Visible = step == Step.Code;
        // Layout is forced first so PreferredSize reflects the controls just shown or hidden; the
        // dialog then grows or shrinks to fit.
        PerformLayout();
        Size = PreferredSize;
    }

    /// <summary>
    /// Cancel is left enabled, so the user can still close the dialog and cancel the pending call.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _btnSendCode.Enabled = !busy;
        _btnConfirmCode.Enabled = !busy;
        _txtCode.Enabled = !busy;
    }

    private async Task OnSendCodeAsync()
    {
        SetBusy(true);
        _lblIntroStatus.ForeColor = Theme.Text;
        _lblIntroStatus.Text = Loc.T("msg.activation.sending");
        // Keeps the Intro step and re-runs layout so the dialog fits the new status text.
        SetStep(Step.Intro);

        PairingEmailRegistration.Result result;
        try
        {
            // The identity is disposed when the try block ends, after the awaited request
            // completes.
            using var identity = ServerIdentity.OpenOrCreate();
            result = await PairingEmailRegistration.RequestAsync(_license, identity, Common.Localization.LanguageInfo.Code(Loc.Current), _cts.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // A CryptographicException becomes a normal failure with "identity_unavailable", which
            // ErrorText shows as the key-unavailable message. Cancellation instead returns at once
            // without re-enabling the controls, because the form is already closing.
            result = new PairingEmailRegistration.Result(false, "identity_unavailable");
        }

        // The form can be disposed while the call was awaited, and touching its controls then
        // would throw.
        if (IsDisposed) { return; }
        SetBusy(false);
        if (!result.Ok)
        {
            _lblIntroStatus.ForeColor = Theme.Danger;
            _lblIntroStatus.Text = ErrorText(result.ErrorCode);
            SetStep(Step.Intro);
            return;
        }
        _lblCodeStatus.ForeColor = Theme.Text;
        _lblCodeStatus.Text = Loc.T("msg.pairingEmail.codeSent");
        SetStep(Step.Code);
        _txtCode.Focus();
    }

    private async Task OnConfirmCodeAsync()
    {
        var code = _txtCode.Text.Trim();
        // The trimmed text must be exactly six characters. For example, "12345" shows the length
        // error without any network call.
        if (code.Length != 6)
        {
            _lblCodeStatus.ForeColor = Theme.Danger;
            _lblCodeStatus.Text = Loc.T("err.activation.invalidCodeLength");
            return;
        }
        SetBusy(true);

        PairingEmailRegistration.Result result;
        try
        {
            using var identity = ServerIdentity.OpenOrCreate();
            result = await PairingEmailRegistration.ConfirmAsync(_license, identity, code, _cts.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (System.Security.Cryptography.CryptographicException)
        {
            result = new PairingEmailRegistration.Result(false, "identity_unavailable");
        }

        if (IsDisposed) { return; }
        SetBusy(false);
        if (result.Ok)
        {
            // Setting DialogResult before Close lets the caller see OK.
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        _lblCodeStatus.ForeColor = Theme.Danger;
        _lblCodeStatus.Text = ErrorText(result.ErrorCode);
    }

    /// <summary>
    /// A null code is read as a network failure, and any unrecognized code as a server error. For
    /// example, "no_pending_registration" shows the same message as "code_expired".
    /// </summary>
    private static string ErrorText(string? code) => code switch
    {
        "rate_limited" => Loc.T("err.activation.rateLimited"),
        "wrong_code" => Loc.T("err.activation.wrongCode"),
        "code_expired" or "no_pending_registration" => Loc.T("err.activation.codeExpired"),
        "too_many_attempts" => Loc.T("err.activation.tooManyAttempts"),
        "identity_unavailable" => Loc.T("err.pairingEmail.keyUnavailable"),
        null => Loc.T("err.activation.network"),
        _ => Loc.T("err.activation.serverError")
    };
}
