/*
 * Shows modal message and command-line help dialogs drawn in the app's theme. Each is built by one
 * of two private constructors and opened by a static method that disposes the form once ShowDialog
 * returns. The message constructor picks accent colours and a badge glyph from the dialog kind. It
 * then lays out either a fixed 560x480 window with a scrolling details pane or, with no details, a
 * compact window whose height follows the measured message. The help constructor stacks
 * fixed-height painted panels, and the shared constants tie column widths, gaps and button
 * positions together.
 */
namespace StageLink.Windows.App;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using StageLink.Common.Localization;

/// <summary>
/// Diálogo informativo con el estilo visual propio de la aplicación.
/// </summary>
public sealed class StageLinkDialog : StageLinkChromeForm
{
    /// <summary>
    /// Paints one help row as two 18 px cells: the command from x=0 to CommandColumnWidth, and the
    /// muted description from there to the panel edge. With a 464 px panel the description cell is
    /// 274 px wide; Math.Max keeps the width at least 1 on very narrow panels.
    /// </summary>
    private static void DrawCommandRow(Graphics g, int y, string command, string description, int panelWidth)
    {
        Rectangle cmdRect = new Rectangle(0, y, CommandColumnWidth, 18);
        TextRenderer.DrawText(g, command, StageLinkTheme.FontDetails, cmdRect, StageLinkTheme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);

        Rectangle descRect = new Rectangle(CommandColumnWidth, y, Math.Max(1, panelWidth - CommandColumnWidth), 18);
        TextRenderer.DrawText(g, description, StageLinkTheme.FontCardDesc, descRect, StageLinkTheme.Muted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Paints a 20 px role row: a 10 px accent dot at y+5 so it sits centred, the name in 18..108,
    /// the bracketed acronym in 108..230, and the description from RoleColumnWidth. The description
    /// cell also stops MessageBottomMargin short of the right edge.
    /// </summary>
    private static void DrawRoleRow(Graphics g, int y, Color accent, (string Name, string Acronym, string Description) role, int panelWidth)
    {
        using SolidBrush dot = new SolidBrush(accent);
        g.FillEllipse(dot, 0, y + 5, 10, 10);

        Rectangle nameRect = new Rectangle(18, y, 90, 20);
        TextRenderer.DrawText(g, role.Name, StageLinkTheme.FontDetails, nameRect, StageLinkTheme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);

        Rectangle acronymRect = new Rectangle(108, y, 122, 20);
        TextRenderer.DrawText(g, "(" + role.Acronym + ")", StageLinkTheme.FontCardDesc, acronymRect, StageLinkTheme.Muted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);

        Rectangle descRect = new Rectangle(RoleColumnWidth, y, Math.Max(1, panelWidth - RoleColumnWidth - MessageBottomMargin), 20);
        TextRenderer.DrawText(g, role.Description, StageLinkTheme.FontCardDesc, descRect, StageLinkTheme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
    }

    /// <summary>Altura mínima de la zona del mensaje, en píxeles.</summary>
    private const int MessageZoneMin             = 56;
    /// <summary>Altura hasta la que la zona del mensaje crece sin más; por encima crece hasta el límite duro.</summary>
    private const int MessageZoneComfortableMax  = 140;
    /// <summary>Altura máxima de la zona del mensaje; un mensaje más largo se muestra con scroll vertical.</summary>
    private const int MessageZoneHardMax         = 320;
    /// <summary>Espacio horizontal reservado para el icono y su separación antes del texto.</summary>
    private const int MessageBadgeAndGap         = 64;
    /// <summary>
    /// Gap between the message zone and the button row. The details layout also uses it for its top
    /// and bottom padding and for the details pane padding.
    /// </summary>
    private const int MessageGapToButton         = 16;
    /// <summary>
    /// Height of the compact button row; a 34 px button centred in it lands at y=3.
    /// </summary>
    private const int MessageButtonRowHeight     = 40;
    /// <summary>
    /// Margin under the compact button row. It also sets the button's top offset in the details
    /// layout and the height of the spacers in the help panel.
    /// </summary>
    private const int MessageBottomMargin        = 12;
    /// <summary>
    /// Gap kept between the OK button and the right edge of its row in the compact and help
    /// layouts.
    /// </summary>
    private const int MessageButtonRightInset    = 8;

    /// <summary>Ancho del diálogo compacto y del panel de ayuda.</summary>
    private const int CompactDialogWidth         = 520;
    /// <summary>
    /// Width of the command column in help syntax rows; descriptions start at this x.
    /// </summary>
    private const int CommandColumnWidth         = 190;
    /// <summary>
    /// X where role descriptions start, equal to the acronym cell's end (108 + 122).
    /// </summary>
    private const int RoleColumnWidth            = 230;

    /// <summary>
    /// Builds one of two layouts: a fixed window with a scrolling details pane when details is
    /// non-empty, otherwise a compact window sized to the message.
    /// </summary>
    private StageLinkDialog(string message, string? details, StageLinkDialogKind kind)
    {
        this.Text = "StageLink";

        (Color accent, Color accentText, char glyph) = kind switch
        {
            StageLinkDialogKind.Info => (StageLinkTheme.Blue, StageLinkTheme.BlueText, 'i'),
            StageLinkDialogKind.Warning => (StageLinkTheme.Amber, StageLinkTheme.AmberText, '!'),
            _ => (StageLinkTheme.Danger, StageLinkTheme.DangerText, '!'),
        };

        Button btnOk;
        Panel buttonRow;
        bool hasDetails = !string.IsNullOrEmpty(details);
        var rootPanel = new Panel { Dock = DockStyle.Fill, BackColor = StageLinkTheme.Background };
        buttonRow = new Panel { Dock = DockStyle.Bottom };
        btnOk     = new Button { Text = Loc.T("dialog.ok"), Size = new Size(96, 34) };
        StageLinkTheme.StyleGlassButton(btnOk, accent, accentText);
        // Puts the button flush with the row's right edge, 12 px from the top of the 56 px row. It
        // is re-run on every resize because the docked row's width is only final after layout.
        void Layout() => btnOk.Location = new Point(buttonRow.Width - btnOk.Width, MessageBottomMargin);
        btnOk.Click += (_, _) => Close();
        // With KeyPreview set below, the form sees Escape before the focused child control does.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        if (hasDetails)
        {
            ClientSize        = new Size(560, 480);
            rootPanel.Padding = new Padding(28, MessageGapToButton, 28, MessageGapToButton);
            buttonRow.Height  = MessageZoneMin;
            buttonRow.Resize += (_, _) => Layout();
            buttonRow.Controls.Add(btnOk);
            Layout();

            var messagePanel = new Panel { Dock = DockStyle.Top, Height = 90 };
            messagePanel.Paint += (_, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;

                var badge = new RectangleF(0, 4, 48, 48);
                StageLinkTheme.DrawBadgeGlyph(g, badge, glyph, accent, accentText);

                // The text starts 64 px in, clear of the 48 px badge, and wraps within the fixed
                // 90 px panel.
                Rectangle textRect = new Rectangle(MessageBadgeAndGap, 0, Math.Max(1, messagePanel.Width - MessageBadgeAndGap), messagePanel.Height);
                TextRenderer.DrawText(g, message, StageLinkTheme.FontBody, textRect, StageLinkTheme.Text, TextFormatFlags.WordBreak);
            };

            rootPanel.Controls.Add(buttonRow);
            rootPanel.Controls.Add(messagePanel);

            var detailsPanel = new Panel { Dock = DockStyle.Fill, BackColor = StageLinkTheme.Panel2 };
            // AutoScroll combined with the auto-sized label lets details of any length be scrolled
            // rather than grown into the window.
            detailsPanel.AutoScroll = true;
            detailsPanel.Padding = new Padding(MessageGapToButton);

            var detailsLabel = new Label
            {
                Text = details,
                AutoSize = true,
                Font = StageLinkTheme.FontDetails,
                ForeColor = StageLinkTheme.Muted,
                BackColor = Color.Transparent,
                Location = new Point(0, 0),
            };
            detailsPanel.Controls.Add(detailsLabel);

            rootPanel.Controls.Add(detailsPanel);
            // Docking runs from the last control to the first, so the fill pane, moved to the
            // front, takes only what the message and the button row leave.
            detailsPanel.BringToFront();
        }
        else
        {
            // Centres the button vertically and insets it from the right. With the 40 px row and
            // 34 px button, y = (40 - 34) / 2 = 3 and x = width - 96 - 8.
            void LayoutCentered() => btnOk.Location = new Point(buttonRow.Width - btnOk.Width - MessageButtonRightInset, (buttonRow.Height - btnOk.Height) / 2);

            rootPanel.Padding = new Padding(28, 0, 28, MessageBottomMargin);
            buttonRow.Height  = MessageButtonRowHeight;
            buttonRow.Resize += (_, _) => LayoutCentered();
            buttonRow.Controls.Add(btnOk);
            LayoutCentered();
            // 520 minus 2 x 28 padding minus 64 for the badge leaves 400 px for the text. The
            // label's MaximumSize uses the same width so wrapping matches the measurement.
            var messageTextWidth = 400;
            // Measuring at the fixed 400 px width with unbounded height gives the wrapped height,
            // and 8 px of slack is added.
            Size messageSize = TextRenderer.MeasureText(message, StageLinkTheme.FontBody, new Size(messageTextWidth, int.MaxValue), TextFormatFlags.WordBreak);
            int neededHeight = messageSize.Height + 8;

            int messagePanelHeight;
            bool exceedsHardMax;
            // Chooses the zone height from the needed height. 48 becomes 56 (the floor, which
            // keeps the 40 px badge at y=4 inside the zone), 108 stays 108, 208 stays 208, and 408
            // is capped at 320 and switches to a scrolling label.
            if (neededHeight <= MessageZoneComfortableMax)
            {
                messagePanelHeight = Math.Max(MessageZoneMin, neededHeight);
                exceedsHardMax = false;
            }
            else if (neededHeight <= MessageZoneHardMax)
            {
                messagePanelHeight = neededHeight;
                exceedsHardMax = false;
            }
            else
            {
                messagePanelHeight = MessageZoneHardMax;
                exceedsHardMax = true;
            }

            var messagePanel = new Panel { Dock = DockStyle.Top, Height = messagePanelHeight };
            messagePanel.Paint += (_, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;

                var badge = new RectangleF(0, 4, 40, 40);
                StageLinkTheme.DrawBadgeGlyph(g, badge, glyph, accent, accentText);
            };

            if (exceedsHardMax)
            {
                // The fill panel scrolls the auto-sized label once the text is taller than the 320
                // px zone.
                var scrollPanel = new Panel { Dock = DockStyle.Fill };
                scrollPanel.AutoScroll = true;
                // The message panel's padding keeps the docked scroll panel clear of the badge.
                messagePanel.Padding = new Padding(MessageBadgeAndGap, 0, 0, 0);

                var messageLabel = new Label
                {
                    Text = message,
                    AutoSize = true,
                    MaximumSize = new Size(messageTextWidth, 0),
                    Font = StageLinkTheme.FontBody,
                    ForeColor = StageLinkTheme.Text,
                    BackColor = Color.Transparent,
                    Location = new Point(0, 0),
                };
                scrollPanel.Controls.Add(messageLabel);
                messagePanel.Controls.Add(scrollPanel);
            }
            else
            {
                // Short messages are painted directly beside the badge and need no scroll host.
                messagePanel.Paint += (_, e) =>
                {
                    Graphics g = e.Graphics;
                    Rectangle textRect = new Rectangle(MessageBadgeAndGap, 0, Math.Max(1, messagePanel.Width - MessageBadgeAndGap), messagePanel.Height);
                    TextRenderer.DrawText(g, message, StageLinkTheme.FontBody, textRect, StageLinkTheme.Text, TextFormatFlags.WordBreak);
                };
            }

            rootPanel.Controls.Add(buttonRow);
            // 16 px spacer between the message zone and the button row.
            rootPanel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = MessageGapToButton });
            rootPanel.Controls.Add(messagePanel);

            // The height is the sum of TitleStripHeight and the stacked zones. For example, a 56
            // px message zone gives TitleStripHeight + 56 + 16 + 40 + 12, which is
            // TitleStripHeight + 124.
            ClientSize = new Size(CompactDialogWidth, TitleStripHeight + messagePanelHeight + MessageGapToButton + MessageButtonRowHeight + MessageBottomMargin);
        }

        Controls.Add(rootPanel);
        KeyPreview   = true;
        // Enter and Escape both go through the single OK button, which closes the dialog.
        AcceptButton = btnOk;
        CancelButton = btnOk;
    }

    /// <summary>
    /// Muestra un diálogo informativo modal.
    /// </summary>
    /// <param name="message">Mensaje principal, junto al icono del tipo de diálogo.</param>
    /// <param name="details">Detalle adicional; si no está vacío se muestra en un panel con scroll.</param>
    /// <param name="kind">Tipo de diálogo.</param>
    public static void Show(string message, string? details, StageLinkDialogKind kind)
    {
        // ShowDialog leaves the form undisposed after it closes, so the using declaration disposes
        // it when the method returns.
        using var dialogo = new StageLinkDialog(message, details, kind);
        dialogo.ShowDialog();
    }

    /// <summary>
    /// Builds the help layout at a fixed 520x422 size from stacked top-docked panels that paint the
    /// title, syntax, roles and return codes. The texts are supplied by the caller, and only the
    /// section headers and the OK label come from Loc.
    /// </summary>
    private StageLinkDialog(
        string title,
        (string Command, string Description) syntaxOpen,
        (string Command, string Description) syntaxHelp,
        string? syntaxNote,
        (string Name, string Acronym, string Description) roleControl,
        (string Name, string Acronym, string Description) roleHost,
        string[] returnCodeLines)
    {
        this.Text = "StageLink";
        ClientSize = new Size(CompactDialogWidth, 422);

        var rootPanel = new Panel { Dock = DockStyle.Fill, BackColor = StageLinkTheme.Background, Padding = new Padding(28, 8, 28, 10) };

        var iconTitle = new Panel { Dock = DockStyle.Top, Height = 54 };
        iconTitle.Paint += (_, e) =>
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            var badge = new RectangleF(0, 7, 40, 40);
            StageLinkTheme.DrawBadgeGlyph(g, badge, 'i', StageLinkTheme.Blue, StageLinkTheme.BlueText);

            // The title starts at x=56, 16 px to the right of the 40 px badge, and is vertically
            // centred in the 54 px strip.
            Rectangle textRect = new Rectangle(MessageZoneMin, 0, Math.Max(1, iconTitle.Width - MessageZoneMin), iconTitle.Height);
            TextRenderer.DrawText(g, title, StageLinkTheme.FontBody, textRect, StageLinkTheme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        };

        var syntaxPanel = new Panel { Dock = DockStyle.Top, Height = 76 };
        syntaxPanel.Paint += (_, e) =>
        {
            Graphics g = e.Graphics;
            // An 18 px header is followed by command rows at y=20 and y=40 and the muted note at
            // y=60. The note's 16 px height ends at the panel's 76 px height.
            TextRenderer.DrawText(g, Loc.T("dialog.help.syntax"), StageLinkTheme.FontHeroTag, new Rectangle(0, 0, syntaxPanel.Width, 18), StageLinkTheme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            DrawCommandRow(g, 20, syntaxOpen.Command, syntaxOpen.Description, syntaxPanel.Width);
            DrawCommandRow(g, 40, syntaxHelp.Command, syntaxHelp.Description, syntaxPanel.Width);
            TextRenderer.DrawText(g, syntaxNote, StageLinkTheme.FontCardDesc, new Rectangle(0, 60, syntaxPanel.Width, 16), StageLinkTheme.Muted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        };

        var rolesPanel = new Panel { Dock = DockStyle.Top, Height = 70 };
        rolesPanel.Paint += (_, e) =>
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            TextRenderer.DrawText(g, Loc.T("dialog.help.roles"), StageLinkTheme.FontHeroTag, new Rectangle(0, 0, rolesPanel.Width, 18), StageLinkTheme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            // The two role rows are 22 px apart: a blue dot for the control role and an amber dot
            // for the host role.
            DrawRoleRow(g, 20, StageLinkTheme.Blue, roleControl, rolesPanel.Width);
            DrawRoleRow(g, 42, StageLinkTheme.Amber, roleHost, rolesPanel.Width);
        };

        var codesPanel = new Panel { Dock = DockStyle.Top, Height = 74 };
        codesPanel.Paint += (_, e) =>
        {
            Graphics g = e.Graphics;
            TextRenderer.DrawText(g, Loc.T("dialog.help.returnCodes"), StageLinkTheme.FontHeroTag, new Rectangle(0, 0, codesPanel.Width, 18), StageLinkTheme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            // Each line gets an 18 px band starting at y=20. In the 74 px panel, three lines sit
            // at 20, 38 and 56 and end exactly at the bottom.
            for (int i = 0; i < returnCodeLines.Length; i++)
            {
                TextRenderer.DrawText(g, returnCodeLines[i], StageLinkTheme.FontCardDesc, new Rectangle(0, 20 + i * 18, codesPanel.Width, 18), StageLinkTheme.Muted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            }
        };

        var okRow = new Panel { Dock = DockStyle.Bottom, Height = 38 };
        var btnOk = new Button { Text = Loc.T("dialog.ok"), Size = new Size(96, 34) };
        StageLinkTheme.StyleGlassButton(btnOk, StageLinkTheme.Blue, StageLinkTheme.BlueText);
        // Puts the 34 px button 2 px from the top of the 38 px row and MessageButtonRightInset
        // from the right. It is re-run on resize so the button follows the row's width.
        void LayoutOk() => btnOk.Location = new Point(okRow.Width - btnOk.Width - MessageButtonRightInset, 2);
        btnOk.Click += (_, _) => Close();
        okRow.Resize += (_, _) => LayoutOk();
        okRow.Controls.Add(btnOk);
        LayoutOk();

        // Docking runs from the last control added to the first. okRow therefore takes the bottom
        // first, and the top-docked panels stack downward as: title, 10 px gap, syntax, 12 px gap,
        // roles, 12 px gap, codes. Their heights total 308 px, or 346 px with the 38 px OK row and
        // 364 px with the root padding.
        rootPanel.Controls.Add(codesPanel);
        rootPanel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = MessageBottomMargin });
        rootPanel.Controls.Add(rolesPanel);
        rootPanel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = MessageBottomMargin });
        rootPanel.Controls.Add(syntaxPanel);
        rootPanel.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 10 });
        rootPanel.Controls.Add(iconTitle);
        rootPanel.Controls.Add(okRow);

        Controls.Add(rootPanel);
        KeyPreview = true;
        // KeyPreview lets this handler close the form on Escape even while the button has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        AcceptButton = btnOk;
        CancelButton = btnOk;
    }

    /// <summary>
    /// Muestra el panel de ayuda de la línea de comandos: sintaxis de uso, roles y códigos de retorno.
    /// </summary>
    public static void ShowHelp(
        string title,
        (string Command, string Description) syntaxOpen,
        (string Command, string Description) syntaxHelp,
        string? syntaxNote,
        (string Name, string Acronym, string Description) roleControl,
        (string Name, string Acronym, string Description) roleHost,
        string[] returnCodeLines)
    {
        // ShowDialog does not dispose the form after it closes, so the using declaration disposes
        // it once the modal loop ends.
        using var dialogo = new StageLinkDialog(
            title, syntaxOpen, syntaxHelp, syntaxNote, roleControl, roleHost, returnCodeLines);
        dialogo.ShowDialog();
    }
}
