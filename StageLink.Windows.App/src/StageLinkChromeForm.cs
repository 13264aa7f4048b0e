namespace StageLink.Windows.App;

/// <summary>
/// The launcher's window frame: borderless, dark, rounded, with its own title strip (the form's
/// Text in the wordmark font, dragged to move the window) and a close button. Derived forms dock
/// their content below the strip and count its height in their ClientSize.
/// </summary>
public class StageLinkChromeForm : Form
{
    protected const int TitleStripHeight = 44;
    private const int CornerRadius = 14;

    private Point? _dragFrom;

    public StageLinkChromeForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = StageLinkTheme.Background;
        // Docked content starts below the strip, which OnPaint draws.
        Padding = new Padding(0, TitleStripHeight, 0, 0);

        var close = new Label
        {
            Text = "\u2715",
            Font = StageLinkTheme.FontClose,
            ForeColor = StageLinkTheme.Muted,
            BackColor = StageLinkTheme.Panel,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(TitleStripHeight, TitleStripHeight),
            Location = new Point(ClientSize.Width - TitleStripHeight, 0),
            // Anchored right, it follows the ClientSize that the derived form sets.
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Cursor = Cursors.Hand,
        };
        close.Click += (_, _) => Close();
        Controls.Add(close);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using (var strip = new SolidBrush(StageLinkTheme.Panel))
        {
            e.Graphics.FillRectangle(strip, 0, 0, ClientSize.Width, TitleStripHeight);
        }
        TextRenderer.DrawText(e.Graphics, Text, StageLinkTheme.FontWordmark, new Rectangle(18, 0, Math.Max(1, ClientSize.Width - 18 - TitleStripHeight), TitleStripHeight), StageLinkTheme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Region = StageLinkTheme.RoundedRegion(Size, CornerRadius);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        _dragFrom = e.Button == MouseButtons.Left && e.Y < TitleStripHeight ? e.Location : null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragFrom is Point from && e.Button == MouseButtons.Left)
        {
            Location = new Point(Left + e.X - from.X, Top + e.Y - from.Y);
        }
    }
}
