using StageLink.Common.Localization;

namespace StageLink.Client;

/// <summary>
/// Saisie du code d'appairage à six chiffres affiché par le serveur. Seuls les chiffres sont
/// acceptés ; un message (code refusé) peut être affiché au-dessus du champ.
/// </summary>
internal sealed class PairingCodeDialog : Form
{
    private readonly TextBox _txtCode = new() { MaxLength = 6, Width = 140, Font = Theme.MonoFont, TextAlign = HorizontalAlignment.Center };

    public string Code => _txtCode.Text.Trim();

    public PairingCodeDialog(string? message)
    {
        Text = Loc.T("dialog.pairingTitle");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(20) };
        var messageLabel = new Label { Text = message ?? "", AutoSize = true, MaximumSize = new Size(320, 0), Visible = message != null };
        layout.Controls.Add(messageLabel);
        layout.Controls.Add(new Label { Text = Loc.T("dialog.pairingPrompt"), AutoSize = true, MaximumSize = new Size(320, 0), Margin = new Padding(0, 0, 0, 10) });
        layout.Controls.Add(_txtCode);
        var ok = new Button { Text = Loc.T("dialog.btn.ok"), DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = Loc.T("dialog.btn.cancel"), DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 14, 0, 0) };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        AcceptButton = ok;
        CancelButton = cancel;

        // Digits only; control keys (Backspace, Ctrl+V, ...) pass.
        _txtCode.KeyPress += (_, e) => e.Handled = !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar);
        Theme.ApplyDark(this);
        messageLabel.ForeColor = Theme.Danger;
    }
}
