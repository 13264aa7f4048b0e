/*
 * Shows a modal window with a question label above two button cards, one per role. Choose builds
 * the form and blocks in ShowDialog until a card's Click handler stores its role in _chosen and
 * closes the form. Closing the window any other way leaves _chosen null. Each card paints itself
 * entirely: the background, a rounded panel, a glow border, a role glyph and the text. The glow
 * and glyph follow a hovered flag that mouse enter and leave toggle, and Invalidate forces the
 * repaint.
 */
using StageLink.Common.Launch;
using StageLink.Common.Localization;

namespace StageLink.Windows.App;

/// <summary>
/// The role chooser that RoleLaunchDecision.ShowChooser calls for: a question and one card per
/// role, glowing under the pointer. A click on a card picks its role; closing the window picks none.
/// </summary>
internal sealed class RoleChooserForm : StageLinkChromeForm
{
    private const int Gap = 28;
    private const int CardWidth = 270;
    private const int CardHeight = 220;
    private const int QuestionHeight = 64;

    private AppRole? _chosen;

    private RoleChooserForm()
    {
        Text = "StageLink";
        // Two cards with a gap on each side and between them: 28 * 3 + 270 * 2 = 624 px wide; the
        // height stacks the title strip, question row, cards and a bottom gap.
        ClientSize = new Size(Gap * 3 + CardWidth * 2, TitleStripHeight + QuestionHeight + CardHeight + Gap);

        var question = new Label
        {
            Text = Loc.T("launcher.chooser.question"),
            Font = StageLinkTheme.FontQuestion,
            ForeColor = StageLinkTheme.Text,
            TextAlign = ContentAlignment.MiddleCenter,
            Bounds = new Rectangle(Gap, TitleStripHeight, CardWidth * 2 + Gap, QuestionHeight),
        };
        Controls.Add(question);
        AddCard(AppRole.Control, Gap, StageLinkTheme.Blue, "launcher.chooser.control");
        // The second card starts at 28 * 2 + 270 = 326, one gap after the first card ends at 298.
        AddCard(AppRole.Host, Gap * 2 + CardWidth, StageLinkTheme.Amber, "launcher.chooser.host");
    }

    /// <summary>Shows the chooser modally; the picked role, or null when it was closed.</summary>
    public static AppRole? Choose()
    {
        using var chooser = new RoleChooserForm();
        chooser.ShowDialog();
        return chooser._chosen;
    }

    private void AddCard(AppRole role, int x, Color accent, string keyPrefix)
    {
        // Each card gets its own captured hover flag, so hovering one card never lights the other.
        var hovered = false;
        var description = Loc.T(keyPrefix + ".desc");
        var card = new Button
        {
            Text = Loc.T(keyPrefix + ".title"),
            Bounds = new Rectangle(x, TitleStripHeight + QuestionHeight, CardWidth, CardHeight),
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
        };
        card.FlatAppearance.BorderSize = 0;
        card.MouseEnter += (_, _) => { hovered = true; card.Invalidate(); };
        card.MouseLeave += (_, _) => { hovered = false; card.Invalidate(); };
        // The role is stored before Close, so Choose reads it once ShowDialog returns.
        card.Click += (_, _) => { _chosen = role; Close(); };
        card.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.Clear(StageLinkTheme.Background);
            // The panel is inset 3 px from the button edges, leaving room for the border drawn
            // around it.
            using var path = StageLinkTheme.RoundedPath(new Rectangle(3, 3, card.Width - 7, card.Height - 7), 16);
            using (var fill = new SolidBrush(StageLinkTheme.Panel))
            {
                g.FillPath(fill, path);
            }
            StageLinkTheme.DrawGlowBorder(g, path, accent, hovered);

            var glyph = new RectangleF(26, 28, 72, 60);
            if (role == AppRole.Control)
            {
                StageLinkTheme.DrawMonitorGlyph(g, glyph, accent, hovered);
            }
            else
            {
                StageLinkTheme.DrawMonitorUserGlyph(g, glyph, accent, hovered);
            }

            // Title and description share the 26 px left margin; the description wraps within 64
            // px below the title.
            TextRenderer.DrawText(g, card.Text, StageLinkTheme.FontCardTitle, new Rectangle(26, 104, card.Width - 52, 28), StageLinkTheme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, description, StageLinkTheme.FontCardDesc, new Rectangle(26, 138, card.Width - 52, 64), StageLinkTheme.Muted, TextFormatFlags.Left | TextFormatFlags.WordBreak);
        };
        Controls.Add(card);
    }
}
