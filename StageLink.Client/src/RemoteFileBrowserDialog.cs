using StageLink.Client.Net;
using StageLink.Common.Localization;
using StageLink.Common.Protocol;

namespace StageLink.Client;

/// <summary>
/// Parcourt la bibliothèque partagée par l'hôte sur le canal de contrôle : chaque dossier est
/// demandé par son jeton (FilePullListRequest, jeton vide = racine) et affiché à l'arrivée de la
/// réponse (ApplyListResponse, appelé par la fenêtre principale) ; « Importer » demande à l'hôte
/// d'envoyer les entrées choisies (FilePullRequest), qui arrivent ensuite par l'écoute de
/// fichiers du poste.
/// </summary>
internal sealed class RemoteFileBrowserDialog : Form
{
    private readonly ControlClient _control;
    private readonly ListView _list = new() { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false };
    private readonly Label _lblStatus = new() { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Button _btnUp = new() { Text = Loc.T("browser.up"), AutoSize = true, Enabled = false };
    private readonly Button _btnPull = new() { Text = Loc.T("browser.pull"), AutoSize = true, Enabled = false };
    private string _parentToken = "";

    public RemoteFileBrowserDialog(ControlClient control)
    {
        _control = control;
        Text = Loc.T("browser.title");
        ClientSize = new Size(560, 420);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;

        _list.Columns.Add(Loc.T("browser.name"), 380);
        _list.Columns.Add(Loc.T("browser.size"), 140, HorizontalAlignment.Right);
        var cancel = new Button { Text = Loc.T("dialog.btn.cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(6) };
        buttons.Controls.AddRange([_btnUp, _btnPull, cancel]);
        Controls.Add(_list);
        Controls.Add(_lblStatus);
        Controls.Add(buttons);
        CancelButton = cancel;

        _btnUp.Click += (_, _) => RequestList(_parentToken);
        _btnPull.Click += (_, _) => PullSelection();
        _list.SelectedIndexChanged += (_, _) => _btnPull.Enabled = _list.SelectedItems.Count > 0;
        // Double-clicking a folder opens it; files are pulled with the button.
        _list.ItemActivate += (_, _) =>
        {
            if (_list.SelectedItems.Count == 1 && _list.SelectedItems[0].Tag is FilePullEntry { IsDir: true } dir)
                RequestList(dir.Token);
        };
        Theme.ApplyDark(this);
        _list.BackColor = Theme.Panel2;
        _list.ForeColor = Theme.Text;
    }

    public void RequestRoot() => RequestList("");

    private void RequestList(string dirToken)
    {
        _lblStatus.Text = Loc.T("browser.loading");
        _control.SendFilePullListRequest(dirToken);
    }

    public void ApplyListResponse(FilePullListResponse response)
    {
        _parentToken = response.ParentToken;
        _btnUp.Enabled = response.HasParent;
        _list.BeginUpdate();
        _list.Items.Clear();
        // Folders first, then files, each by name.
        foreach (var entry in response.Entries.OrderBy(e => !e.IsDir).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var item = new ListViewItem(entry.IsDir ? entry.Name + "/" : entry.Name) { Tag = entry };
            item.SubItems.Add(entry.IsDir ? "" : Loc.F("browser.sizeValue", $"{entry.Size / 1024.0 / 1024.0:0.0}"));
            _list.Items.Add(item);
        }
        _list.EndUpdate();
        _btnPull.Enabled = false;
        _lblStatus.Text = response.Truncated ? Loc.F("browser.truncated", response.Entries.Count) : Loc.F("browser.count", response.Entries.Count);
    }

    public void OnRemoteError(string message) => _lblStatus.Text = message;

    private void PullSelection()
    {
        var tokens = _list.SelectedItems.Cast<ListViewItem>().Select(i => ((FilePullEntry)i.Tag).Token).ToList();
        try
        {
            _control.SendFilePullRequest(tokens);
        }
        catch (FormatException ex)
        {
            // More tokens than one request may carry.
            _lblStatus.Text = ex.Message;
            return;
        }
        DialogResult = DialogResult.OK;
    }
}
