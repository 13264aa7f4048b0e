using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace StageLink.Server;

internal static class Theme
{
    public static readonly Color Background = ColorTranslator.FromHtml("#05070a");
    public static readonly Color Panel = ColorTranslator.FromHtml("#0c1118");
    public static readonly Color Panel2 = ColorTranslator.FromHtml("#111821");
    public static readonly Color Text = ColorTranslator.FromHtml("#f6f1e8");
    public static readonly Color Muted = ColorTranslator.FromHtml("#b8c0ca");
    public static readonly Color Accent = ColorTranslator.FromHtml("#f3c35b");     // Gold (Primary Action)
    public static readonly Color Accent2 = ColorTranslator.FromHtml("#67d7ba");    // Teal (Secondary Action)
    public static readonly Color Danger = ColorTranslator.FromHtml("#ffb1a3");     // Coral (Error / Warning)
    public static readonly Color AccentText = ColorTranslator.FromHtml("#171104"); // Dark text on gold buttons
    public static readonly Color Border = ColorTranslator.FromHtml("#1c2530");
    public static readonly Color Blue = ColorTranslator.FromHtml("#4FA8FF");       // USB Mode
    public static readonly Color BlueText = ColorTranslator.FromHtml("#06121f");   // Text on blue button

    public static readonly Font BaseFont = new("Segoe UI", 9f);
    public static readonly Font MonoFont = new("Consolas", 13f, FontStyle.Bold);

    /// <summary>Bold font for badge glyphs.</summary>
    public static readonly Font FontBadge = new("Segoe UI", 15f, FontStyle.Bold);

    /// <summary>
    /// Paints a parent control with the dark theme by recursing through its child controls.
    /// Every button found is styled as a secondary glass button.
    /// </summary>
    public static void ApplyDark(Control root)
    {
        root.BackColor = Background;
        root.ForeColor = Text;
        root.Font = BaseFont;
        Recurse(root);
    }

    private static void Recurse(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            switch (c)
            {
                // Every button becomes a secondary glass button here; primary or blue styling must
                // be applied after ApplyDark, or it will be overwritten.
                case Button b:
                    StyleSecondaryButton(b);
                    break;
                case TextBox or NumericUpDown or ComboBox or ListBox:
                    c.BackColor = Panel2;
                    c.ForeColor = Text;
                    break;
                case Label:
                    c.BackColor = Background;
                    c.ForeColor = Text;
                    break;
                // Only the back color is set for panels; their fore color is inherited from the
                // root.
                case Panel panel:
                    c.BackColor = Background;
                    break;
            }

            // Reference comparison with the default font, so fonts a designer set explicitly are
            // kept and only untouched controls get BaseFont.
            if (c.Font == Control.DefaultFont) c.Font = BaseFont;
            // Recursion reaches nested containers, so buttons and inputs inside panels or group
            // boxes are styled as well.
            if (c.HasChildren) Recurse(c);
        }
    }

    /// <summary>Primary action (e.g. connect): dark text on accent fill.</summary>
    public static void StylePrimaryButton(Button b)
    {
        ApplyGlassButton(b, Accent, AccentText);
    }

    /// <summary>Generic glass button: dark panel with subtle border (Revoke, Reset, etc.).</summary>
    public static void StyleSecondaryButton(Button b)
    {
        ApplyGlassButton(b, Panel2, Text);
    }

    /// <summary>Blue (USB Mode) button — not the standard Accent gold.</summary>
    public static void StyleBlueButton(Button b)
    {
        ApplyGlassButton(b, Blue, BlueText);
    }

    // ── Glass Button ────────────────────────────────────────────────────────────

    private static void ApplyGlassButton(Button b, Color baseColor, Color textColor)
    {
        // ── Base button settings ──────────────────────────────────────────────
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        // The visible fill comes from the Paint handler; this back color only shows in corners
        // outside the pill.
        b.BackColor = Background;          // matches parent — sits on glass cleanly
        b.ForeColor = textColor;
        b.TextAlign = ContentAlignment.MiddleCenter;
        b.Padding = new Padding(14, 6, 14, 6);
        b.Cursor = Cursors.Hand;
        // With AutoSize and GrowAndShrink, text changes resize the button, which raises Resize and
        // rebuilds the pill region.
        b.AutoSize = true;
        b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        b.UseVisualStyleBackColor = false;

        // Clip to pill shape
        ApplyPillRegion();

        // ── Event handlers (paint reads b.Enabled live) ──

        b.Resize += (_, _) => ApplyPillRegion();

        // These locals are captured per call, so each button keeps its own hover and press state.
        bool hovered = false;
        bool pressed = false;

        b.MouseEnter += (_, _) => { hovered = true; b.Invalidate(); };
        // Clearing pressed on leave stops the pressed tint from sticking when the mouse is
        // released outside the button.
        b.MouseLeave += (_, _) => { hovered = false; pressed = false; b.Invalidate(); };
        b.MouseDown += (_, _) => { pressed = true; b.Invalidate(); };
        b.MouseUp += (_, _) => { pressed = false; b.Invalidate(); };
        // Paint reads Enabled at draw time, so a repaint is enough to switch between the enabled
        // and disabled looks.
        b.EnabledChanged += (_, _) => b.Invalidate();

        b.Paint += (_, e) => PaintGlassButton(b, e, baseColor, textColor,
            () => hovered, () => pressed);

        void ApplyPillRegion()
        {
            // A zero-size button has no usable shape, so its region is left as it is until a real
            // size arrives.
            if (b.Width <= 0 || b.Height <= 0) return;
            using var pill = RoundedPath(new Rectangle(0, 0, b.Width, b.Height), b.Height);
            // The new region is assigned before the old one is disposed, so the button never holds
            // a disposed region.
            var oldRegion = b.Region;
            b.Region = new Region(pill);
            oldRegion?.Dispose();
        }
    }

    private static void PaintGlassButton(Button b, PaintEventArgs e,
        Color baseColor, Color textColor,
        Func<bool> isHovered, Func<bool> isPressed)
    {
        // The rectangle is one pixel smaller than the client size, so the right and bottom border
        // strokes fall inside the clipping region.
        var rect = new Rectangle(0, 0, b.Width - 1, b.Height - 1);
        if (rect.Width <= 0 || rect.Height <= 0) return;

        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Compute tint state — ALL states read b.Enabled live at paint time
        Color tint = b.Enabled ? baseColor : Panel;
        // Press takes precedence over hover. Disabled buttons use Panel without either tint.
        if (b.Enabled && isPressed()) tint = Darken(tint, 0.12f);
        else if (b.Enabled && isHovered()) tint = Lighten(tint, 0.10f);

        // Body gradient (vertical: lighter top → darker bottom)
        Color topLight = Lighten(tint, b.Enabled ? 0.28f : 0.06f);
        Color bottomDark = Darken(tint, 0.12f);

        // A diameter equal to the height gives fully semicircular ends. RoundedPath clamps it to
        // the shorter side.
        int diameter = rect.Height; // pill radius = full half-height

        using (var body = RoundedPath(rect, diameter))
        {
            using (var bodyBrush = new LinearGradientBrush(rect, topLight, bottomDark, 90f))
            {
                g.FillPath(bodyBrush, body);
            }

            // Top-edge highlight band: white at ~27% → 0%, over top half of shape
            var highlightRect = new Rectangle(rect.X + 2, rect.Y + 1,
                Math.Max(1, rect.Width - 4), Math.Max(1, rect.Height / 2 - 1));

            // The Math.Max calls already keep both sizes at least 1, so this guard always passes
            // for these sizes.
            if (highlightRect.Width > 0 && highlightRect.Height > 0)
            {
                using (var highlightPath = RoundedPath(highlightRect, highlightRect.Height))
                using (var highlightBrush = new LinearGradientBrush(highlightRect,
                           Color.FromArgb(70, Color.White),     // ~27% white
                           Color.FromArgb(0x00, Color.White),   // fully transparent
                           90f))
                {
                    g.FillPath(highlightBrush, highlightPath);
                }
            }

            // Hairline border: white at ~18% opacity
            using (var borderPen = new Pen(Color.FromArgb(45, Color.White), 1f))
            {
                g.DrawPath(borderPen, body);
            }
        }

        // Text — centered, font/color from Theme
        Color textCol = b.Enabled ? textColor : Muted;
        // The text is drawn over the full rect, not inside Padding, so centering uses the whole
        // pill.
        TextRenderer.DrawText(g, b.Text, b.Font, rect, textCol,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    // ── GraphicsPath helpers ────────────────────────────────────────────────────

    private static GraphicsPath RoundedPath(Rectangle rect, int diameter)
    {
        // The diameter is clamped to the range from 2 to the shorter side. For example, a 120x30
        // rect asked for 40 uses 30, and a 1-pixel-tall rect still gets 2.
        diameter = Math.Max(2, Math.Min(diameter, Math.Min(rect.Width, rect.Height)));
        var path = new GraphicsPath();
        var arc = new Rectangle(rect.X, rect.Y, diameter, diameter);
        path.AddArc(arc, 180f, 90f);                                        // top-left
        arc.X = rect.Right - diameter;
        path.AddArc(arc, 270f, 90f);                                        // top-right
        arc.Y = rect.Bottom - diameter;
        path.AddArc(arc, 0f, 90f);                                          // bottom-right
        arc.X = rect.X;
        path.AddArc(arc, 90f, 90f);                                         // bottom-left
        path.CloseFigure();
        return path;
    }

    private static Color Lighten(Color c, float amount)
    {
        // blend toward white
        return Blend(c, Color.White, amount);
    }

    private static Color Darken(Color c, float amount)
    {
        // blend toward black
        return Blend(c, Color.Black, amount);
    }

    /// <summary>
    /// Moves each channel a fraction of the way toward the target and keeps the original alpha. For
    /// example, R=200 toward white at 0.10 adds (int)5.5, giving 205.
    /// </summary>
    private static Color Blend(Color c, Color target, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        int r = c.R + (int)((target.R - c.R) * amount);
        int g = c.G + (int)((target.G - c.G) * amount);
        int b = c.B + (int)((target.B - c.B) * amount);
        return Color.FromArgb(c.A, Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
    }

    // ── Rounded rectangle helper (used by buttons / cards / recent rows) ───────

    public static GraphicsPath RoundedRectPath(Rectangle rect, int radius)
    {
        // The radius is clamped to half the shorter side and is at least 1. For example, a 100x20
        // rect asked for 15 uses 10, so d=20.
        radius = Math.Max(1, Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2));
        int d = radius * 2;
        var path = new GraphicsPath();
        var arc = new Rectangle(rect.X, rect.Y, d, d);
        path.AddArc(arc, 180f, 90f);
        arc.X = rect.Right - d;
        path.AddArc(arc, 270f, 90f);
        arc.Y = rect.Bottom - d;
        path.AddArc(arc, 0f, 90f);
        arc.X = rect.X;
        path.AddArc(arc, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>Two hollow circles, offset horizontally (chain-link logomark).</summary>
    public static void DrawChainLogo(Graphics g, RectangleF bounds, Color color)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Each circle is 62% of the bounds height and vertically centered. The second circle
        // starts at 55% of the circle size, so the two overlap like links.
        float circle = bounds.Height * 0.62f;
        // The stroke scales with the height but never drops below 1.5 pixels.
        using var pen = new Pen(color, Math.Max(1.5f, bounds.Height * 0.11f));
        var c1 = new RectangleF(bounds.Left, bounds.Top + (bounds.Height - circle) / 2f, circle, circle);
        var c2 = new RectangleF(bounds.Left + circle * 0.55f, bounds.Top + (bounds.Height - circle) / 2f, circle, circle);
        g.DrawEllipse(pen, c1);
        g.DrawEllipse(pen, c2);
    }

    /// <summary>
    /// Filled circle with a centered glyph — a small badge. The glyph is drawn with TextRenderer
    /// (GDI), which ignores scroll translation, so callers must pass an UNSCROLLED g (no
    /// ScrollOffset translation or other transform). Otherwise the badge won't track its scrolled
    /// circle.
    /// </summary>
    public static void DrawBadgeGlyph(Graphics g, RectangleF circleBounds, char glyph, Color circleColor, Color glyphColor)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var fill = new SolidBrush(circleColor))
            g.FillEllipse(fill, circleBounds);
        // TextRenderer takes an integer rectangle, so the float bounds are rounded. The glyph may
        // sit up to half a pixel off the circle.
        var glyphRect = Rectangle.Round(circleBounds);
        TextRenderer.DrawText(g, glyph.ToString(), FontBadge, glyphRect, glyphColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>Thin horizontal divider line at the vertical center of bounds.</summary>
    public static void DrawDivider(Graphics g, Rectangle bounds, Color color)
    {
        using var pen = new Pen(color, 1f);
        int midY = bounds.Top + bounds.Height / 2;
        g.DrawLine(pen, bounds.Left, midY, bounds.Right, midY);
    }
}
