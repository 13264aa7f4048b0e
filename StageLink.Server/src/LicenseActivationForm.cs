using StageLink.Common.Localization;
using StageLink.Server.Security;

namespace StageLink.Server;

// Formulario modal para activar la licencia en este equipo. Todos los textos salen de Loc, así que
// el formulario nace en el idioma actual de la interfaz.
//
// Flujo en 3 pasos:
//   1. Email        → se pide el envío de un código al email.
//   2. Código       → se confirma el código de 6 dígitos.
//   3. Elección     → sólo si el servidor devuelve varias licencias; el operador elige una y se
//                     reintenta la confirmación con esa licencia. Si sólo hay una, se activa
//                     directamente en el paso 2 y el diálogo se cierra.
internal sealed class LicenseActivationForm : Form
{
    public LicenseActivationForm(string fingerprint, string fetchTokenHash)
    {
        _fingerprint = fingerprint;
        _fetchTokenHash = fetchTokenHash;

        Text = Loc.T("dlg.activation.title");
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
            Padding = new Padding(16),
        };

        _lblEmail = new Label { AutoSize = true, Text = Loc.T("lbl.activation.email") };
        _txtEmail = new TextBox { Width = 260, Margin = new Padding(0, 4, 0, 4) };
        _btnSendCode = new Button { Text = Loc.T("btn.activation.sendCode") };
        _lblEmailStatus = new Label { AutoSize = true, MaximumSize = new Size(320, 0), Margin = new Padding(0, 6, 0, 0) };

        _lblEmailConfirmed = new Label { AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
        _lblCode = new Label { AutoSize = true, Text = Loc.T("lbl.activation.code") };
        _txtCode = new TextBox { Width = 120, MaxLength = 6, Font = Theme.MonoFont, Margin = new Padding(0, 4, 0, 4) };
        _btnConfirmCode = new Button { Text = Loc.T("btn.activation.confirmCode") };
        _lblCodeStatus = new Label { AutoSize = true, MaximumSize = new Size(320, 0), Margin = new Padding(0, 6, 0, 0) };

        _lblChooseHeader = new Label { AutoSize = true, MaximumSize = new Size(320, 0), Text = Loc.T("lbl.activation.chooseHeader") };
        _lstChoices = new ListBox { Width = 320, Height = 90, Margin = new Padding(0, 6, 0, 6) };
        _btnActivateSelected = new Button { Text = Loc.T("btn.activation.activateSelected"), Enabled = false };
        _lblChooseStatus = new Label { AutoSize = true, MaximumSize = new Size(320, 0), Margin = new Padding(0, 6, 0, 0) };

        _btnCancel = new Button { Text = Loc.T("btn.activation.cancel"), Margin = new Padding(0, 12, 0, 0) };

        _root.Controls.Add(_lblEmail);
        _root.Controls.Add(_txtEmail);
        _root.Controls.Add(_btnSendCode);
        _root.Controls.Add(_lblEmailStatus);

        _root.Controls.Add(_lblEmailConfirmed);
        _root.Controls.Add(_lblCode);
        _root.Controls.Add(_txtCode);
        _root.Controls.Add(_btnConfirmCode);
        _root.Controls.Add(_lblCodeStatus);

        _root.Controls.Add(_lblChooseHeader);
        _root.Controls.Add(_lstChoices);
        _root.Controls.Add(_btnActivateSelected);
        _root.Controls.Add(_lblChooseStatus);

        _root.Controls.Add(_btnCancel);

        Controls.Add(_root);
        Theme.ApplyDark(this);
        Theme.StylePrimaryButton(_btnSendCode);
        Theme.StylePrimaryButton(_btnConfirmCode);
        Theme.StylePrimaryButton(_btnActivateSelected);
        Theme.StyleSecondaryButton(_btnCancel);

        // Only typed characters are filtered here. Pasted text still reaches the box, which is why
        // the confirm step trims and checks the length again.
        _txtCode.KeyPress += (_, e) =>
        {
            // El código es numérico de 6 dígitos; permite control keys (Backspace) y rechaza el resto.
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
            {
                e.Handled = true;
            }
        };
        _txtEmail.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Return)
            {
                return;
            }
            // Suppressing the key keeps the single-line TextBox from beeping on Enter.
            e.SuppressKeyPress = true;
            // PerformClick does nothing on a disabled button. Enter pressed while a request is
            // running therefore cannot start a second one.
            _btnSendCode.PerformClick();
        };
        _txtCode.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Return)
            {
                return;
            }
            e.SuppressKeyPress = true;
            // This takes the same click path as the button, so the length check and busy handling
            // apply to Enter as well.
            _btnConfirmCode.PerformClick();
        };

        _btnSendCode.Click += async (_, _) => await OnSendCodeAsync();
        _btnConfirmCode.Click += async (_, _) => await OnConfirmCodeAsync(null);
        _lstChoices.SelectedIndexChanged += (_, _) => _btnActivateSelected.Enabled = _lstChoices.SelectedItem is not null;
        _btnActivateSelected.Click += async (_, _) => await OnActivateSelectedAsync();
        _btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // Closing the dialog for any reason, including Cancel or the title-bar close, cancels the
        // token. Any request still pending then throws OperationCanceledException, and the
        // handlers return without touching controls.
        FormClosing += (_, _) => _cts.Cancel();

        Load += (_, _) => _txtEmail.Focus();
        SetStep(Step.Email);
    }

    // Pasos del formulario. Email = pide el email inicial; Code = pide el código tras solicitarlo;
    // Choose = aparece una lista de licencias cuando hay varias para ese email (el operador elige
    // una y se reintenta la confirmación con esa licencia).
    private enum Step { Email, Code, Choose }

    private readonly string _fingerprint;
    private readonly string _fetchTokenHash;
    private readonly CancellationTokenSource _cts = new();

    // Acumulado entre pasos. El email se captura en paso 1 y el código en paso 2.
    private string _email = string.Empty;
    private string _code = string.Empty;
    private List<LicenseActivationClient.LicenseChoice> _choices = [];

    private readonly FlowLayoutPanel _root;

    private readonly Label _lblEmail;
    private readonly TextBox _txtEmail;
    private readonly Button _btnSendCode;
    private readonly Label _lblEmailStatus;

    private readonly Label _lblEmailConfirmed;
    private readonly Label _lblCode;
    private readonly TextBox _txtCode;
    private readonly Button _btnConfirmCode;
    private readonly Label _lblCodeStatus;

    private readonly Label _lblChooseHeader;
    private readonly ListBox _lstChoices;
    private readonly Button _btnActivateSelected;
    private readonly Label _lblChooseStatus;

    private readonly Button _btnCancel;

    private void SetStep(Step step)
    {
        _lblEmail.Visible = _txtEmail.Visible = _btnSendCode.Visible = _lblEmailStatus.Visible = step == Step.Email;
        // The confirmed email stays visible during both the code and choose steps as context for
        // the operator.
        _lblEmailConfirmed.Visible = step == Step.Code || step == Step.Choose;
        _lblCode.Visible = _txtCode.Visible = _btnConfirmCode.Visible = _lblCodeStatus.Visible = step == Step.Code;
        _lblChooseHeader.Visible = _lstChoices.Visible = _btnActivateSelected.Visible = _lblChooseStatus.Visible = step == Step.Choose;

        PerformLayout();
        // Controls are hidden rather than removed. Resetting to PreferredSize after the layout
        // lets the fixed dialog shrink or grow to fit only the visible step.
        Size = PreferredSize;
    }

    /// <summary>
    /// The cancel button is never disabled here, so the operator can always abort while a request
    /// is in flight.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _btnSendCode.Enabled = !busy;
        _txtEmail.Enabled = !busy;

        _btnConfirmCode.Enabled = !busy;
        _txtCode.Enabled = !busy;

        _lstChoices.Enabled = !busy;
        // When busy ends, this button stays disabled unless a license is actually selected. A
        // plain !busy would re-enable it with an empty selection.
        _btnActivateSelected.Enabled = !busy && _lstChoices.SelectedItem is not null;
    }

    /// <summary>Paso 1: el operador envía el email → se solicita el código → paso 2 "ingrese código".</summary>
    private async Task OnSendCodeAsync()
    {
        // La validación local es básica (no vacío, contiene @); el resto lo decide el servidor.
        string email = _txtEmail.Text.Trim();
        if (email.Length == 0 || !email.Contains('@'))
        {
            _lblEmailStatus.ForeColor = Theme.Danger;
            _lblEmailStatus.Text = Loc.T("err.activation.invalidEmail");
            SetStep(Step.Email);
            return;
        }

        SetBusy(true);
        _lblEmailStatus.ForeColor = Theme.Text;
        _lblEmailStatus.Text = Loc.T("msg.activation.sending");
        // The status text just changed length. Re-applying the step re-lays out and resizes the
        // dialog so the text is not clipped.
        SetStep(Step.Email);

        LicenseActivationClient.RequestCodeResult result;
        try
        {
            // Se pide en el idioma de la interfaz.
            result = await LicenseActivationClient.RequestCodeAsync(email, LanguageInfo.Code(Loc.Current), _cts.Token);
        }
        catch (OperationCanceledException)
        {
            return; // El form se cerró mientras esperábamos; no tocar controles ya destruidos.
        }
        // This is a second guard after the await. If the form was disposed but the request
        // finished without seeing the cancellation, nothing below may touch the controls.
        if (IsDisposed)
        {
            return;
        }

        SetBusy(false);

        if (!result.Ok)
        {
            _lblEmailStatus.ForeColor = Theme.Danger;
            _lblEmailStatus.Text = ErrorText(result.ErrorCode, maxDevices: null);
            SetStep(Step.Email);
            return;
        }

        // _email is stored only after the server accepted the request. ConfirmAsync uses this
        // value, not whatever is currently in the email box.
        _email = email;
        _lblEmailConfirmed.Text = Loc.F("lbl.activation.emailConfirmed", _email);
        _lblCodeStatus.ForeColor = Theme.Text;
        _lblCodeStatus.Text = Loc.T("msg.activation.codeSent");
        SetStep(Step.Code);
        _txtCode.Focus();
    }

    /// <summary>
    /// Paso 2: el operador ingresa el código de 6 dígitos y se confirma (sin licencia elegida la
    /// primera vez). Si hay una sola licencia se activa directamente; si hay varias, el resultado
    /// es `Choose` y este paso muestra una lista.
    /// </summary>
    private async Task OnConfirmCodeAsync(string? selectedLicenseId)
    {
        string code = _txtCode.Text.Trim();
        // A code of any length other than 6 is rejected locally without a server call. The choose
        // step lands here too, reusing the code still held in the hidden code box.
        if (code.Length != 6)
        {
            // Si venimos del paso "elegir licencia", el error se muestra allí; si no, en el paso 2.
            var statusLabel = selectedLicenseId is not null ? _lblChooseStatus : _lblCodeStatus;
            statusLabel.ForeColor = Theme.Danger;
            statusLabel.Text = Loc.T("err.activation.invalidCodeLength");
            return;
        }

        // Storing the code before the call means a later confirm with a selected license sends the
        // same code.
        _code = code;
        SetBusy(true);

        LicenseActivationClient.ActivationResult result;
        try
        {
            result = await LicenseActivationClient.ConfirmAsync(_email, _code, _fingerprint, selectedLicenseId, _fetchTokenHash, _cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // This is the same disposal guard as in the send step. The result is dropped if the form
        // is already gone.
        if (IsDisposed)
        {
            return;
        }

        SetBusy(false);

        switch (result.Status)
        {
            case LicenseActivationClient.ActivationStatus.Activated:
                DialogResult = DialogResult.OK;
                Close();
                return;

            case LicenseActivationClient.ActivationStatus.Choose:
                // A null license list becomes an empty list. The copy keeps _choices independent
                // of the result object.
                _choices = [.. result.Licenses ?? []];
                PopulateChoices();
                // A stale error from an earlier attempt is cleared before the list is shown again.
                _lblChooseStatus.Text = string.Empty;
                SetStep(Step.Choose);
                return;

            case LicenseActivationClient.ActivationStatus.Error:
                // With a license already picked, this message stays on the choose step and the
                // step is not changed, so another license can be tried. Without a pick,
                // device_limit_reached falls through to the shared mapping below.
                if (result.ErrorCode == "device_limit_reached" && selectedLicenseId is not null)
                {
                    // La licencia elegida ya alcanzó su límite de dispositivos. El mensaje queda en
                    // el paso Choose para que el operador pueda reintentar con otra opción.
                    _lblChooseStatus.ForeColor = Theme.Danger;
                    // A missing MaxDevices is shown as 0.
                    _lblChooseStatus.Text = Loc.F("err.activation.deviceLimitReached", result.MaxDevices ?? 0);
                    return;
                }

                // Con licencia elegida estamos en Choose y el mensaje va allí; si no, al paso de código.
                var statusControl = selectedLicenseId is not null ? _lblChooseStatus : _lblCodeStatus;
                statusControl.ForeColor = Theme.Danger;
                statusControl.Text = ErrorText(result.ErrorCode, result.MaxDevices);

                // Only the first confirmation, with no license picked, returns to the code step.
                // During selection the list remains in place.
                if (selectedLicenseId is null)
                {
                    SetStep(Step.Code);
                }
                return;

            // Any status not handled above is reported as a network error on whichever step is
            // active.
            default:
                var genericControl = selectedLicenseId is not null ? _lblChooseStatus : _lblCodeStatus;
                genericControl.ForeColor = Theme.Danger;
                genericControl.Text = Loc.T("err.activation.network");
                return;
        }
    }

    private async Task OnActivateSelectedAsync()
    {
        // This is reached only while the button is enabled, but an empty or foreign selection is
        // still ignored.
        if (_lstChoices.SelectedItem is not ChoiceItem item)
        {
            return;
        }

        // Reintenta la confirmación con la licencia elegida y el mismo código de 6 dígitos.
        await OnConfirmCodeAsync(item.Choice.LicenseId);
    }

    private void PopulateChoices()
    {
        _lstChoices.Items.Clear();
        foreach (var choice in _choices)
        {
            _lstChoices.Items.Add(new ChoiceItem(choice));
        }
        // The new list starts with nothing selected, so activation waits for an explicit choice.
        _btnActivateSelected.Enabled = false;
    }

    /// <summary>
    /// Wrapper para envolver `LicenseActivationClient.LicenseChoice` con un `ToString()` legible:
    /// procedencia, fecha de compra, dispositivos usados/máximos y las primeras 8 letras del id,
    /// más una marca si la licencia ya está activa en este dispositivo.
    /// </summary>
    private sealed record ChoiceItem(LicenseActivationClient.LicenseChoice Choice)
    {
        public override string ToString()
        {
            // Procedencia con nombre legible y fecha de compra en hora local.
            string origin = Choice.Origin.Equals("stripe", StringComparison.OrdinalIgnoreCase) ? "Stripe"
                : Choice.Origin.Equals("google_play", StringComparison.OrdinalIgnoreCase) ? "Google Play"
                : Choice.Origin;
            // The date is parsed with the current culture. If parsing fails, the raw server string
            // is shown instead of dropping the field.
            string purchased = DateTime.TryParse(Choice.PurchasedAt, out var purchasedAt)
                ? purchasedAt.ToLocalTime().ToString("yyyy-MM-dd")
                : Choice.PurchasedAt;
            // Las primeras 8 letras de la licencia id alcanzan para que el operador distinga cuál activó,
            // sin saturar la fila (y no son datos sensibles).
            string id = Choice.LicenseId.Length >= 8 ? Choice.LicenseId[..8] : Choice.LicenseId;
            string baseline = Loc.F("activation.choice.line", origin, purchased, Choice.DevicesUsed, Choice.DevicesMax, id);
            // The marker is appended after the localized line, so the line format does not need a
            // slot for it.
            return Choice.AlreadyThisDevice ? $"{baseline} {Loc.T("activation.choice.alreadyThisDevice")}" : baseline;
        }
    }

    /// <summary>
    /// Server codes are mapped to localized text. no_pending_code deliberately reads the same as an
    /// expired code. The four server-side failures share one message. A null code means no server
    /// answer and is shown as a network error, while any other unknown code is shown verbatim.
    /// </summary>
    private static string ErrorText(string? code, int? maxDevices) => code switch
    {
        "no_license_for_email" => Loc.T("err.activation.noLicenseForEmail"),
        "invalid_email" => Loc.T("err.activation.invalidEmail"),
        "rate_limited" => Loc.T("err.activation.rateLimited"),
        "wrong_code" => Loc.T("err.activation.wrongCode"),
        "code_expired" => Loc.T("err.activation.codeExpired"),
        "no_pending_code" => Loc.T("err.activation.codeExpired"),
        "too_many_attempts" => Loc.T("err.activation.tooManyAttempts"),
        "invalid_code" => Loc.T("err.activation.invalidCodeLength"),
        "device_limit_reached" => Loc.F("err.activation.deviceLimitReached", maxDevices ?? 0),
        "invalid_license_selection" => Loc.T("err.activation.invalidSelection"),
        "write_failed" or "sign_failed" or "lock_failed" or "mail_send_failed" => Loc.T("err.activation.serverError"),
        _ => code is null ? Loc.T("err.activation.network") : Loc.F("err.activation.genericCode", code),
    };
}
