/*
 * Gives the client its dark look: a shared palette and fonts, a pass that recolors a whole control
 * tree, hand-painted pill-shaped glass buttons, small vector glyphs and a custom slider. ApplyDark
 * walks the tree below the root and gives every Button the secondary glass style. That style's
 * handlers keep hover and press state per button and repaint through PaintGlassButton. RoundedPath
 * (diameter-based) shapes buttons, RoundedRectPath (radius-based) shapes glyphs, and the
 * FillRoundedRectangle extension draws the slider track.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace StageLink.Client
{
    internal static class Theme
    {
        /// <summary>
        /// Shared palette for all styled controls; Panel also fills disabled buttons and Muted
        /// colors their text.
        /// </summary>
        public static readonly Color Background = ColorTranslator.FromHtml("#05070a");
        public static readonly Color Panel = ColorTranslator.FromHtml("#0c1118");
        public static readonly Color Panel2 = ColorTranslator.FromHtml("#111821");
        public static readonly Color Text = ColorTranslator.FromHtml("#f6f1e8");
        public static readonly Color Muted = ColorTranslator.FromHtml("#b8c0ca");
        public static readonly Color Accent = ColorTranslator.FromHtml("#f3c35b");
        public static readonly Color Accent2 = ColorTranslator.FromHtml("#67d7ba");
        public static readonly Color Danger = ColorTranslator.FromHtml("#ffb1a3");
        public static readonly Color AccentText = ColorTranslator.FromHtml("#171104");
        public static readonly Color Border = ColorTranslator.FromHtml("#1c2530");
        public static readonly Color Blue = ColorTranslator.FromHtml("#4FA8FF");
        public static readonly Color BlueText = ColorTranslator.FromHtml("#06121f");
        public static readonly Font BaseFont = new Font("Segoe UI", 9f);
        public static readonly Font MonoFont = new Font("Consolas", 13f, FontStyle.Bold);
        public static readonly Font FontBadge = new Font("Segoe UI", 15f, FontStyle.Bold);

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
                // Buttons are matched first and get the secondary glass style; the chain stops at
                // the first matching type, and a Panel gets only its background.
                if (c is Button b)
                    StyleSecondaryButton(b);
                else if (c is TextBox || c is NumericUpDown || c is ComboBox || c is ListBox)
                {
                    c.BackColor = Panel2;
                    c.ForeColor = Text;
                }
                else if (c is Label)
                {
                    c.BackColor = Background;
                    c.ForeColor = Text;
                }
                else if (c is Panel)
                    c.BackColor = Background;
                // Only a font still equal to the system default is replaced, so fonts set on a
                // control elsewhere survive the pass.
                if (c.Font == Control.DefaultFont) c.Font = BaseFont;
                if (c.HasChildren) Recurse(c);
            }
        }

        public static void StylePrimaryButton(Button b) => ApplyGlassButton(b, Accent, AccentText);
        public static void StyleSecondaryButton(Button b) => ApplyGlassButton(b, Panel2, Text);
        public static void StyleBlueButton(Button b) => ApplyGlassButton(b, Blue, BlueText);

        /// <summary>
        /// Sets flat, borderless, auto-sized properties and hooks handlers; hovered and pressed are
        /// locals captured by the lambdas, so each button keeps its own state without extra fields.
        /// </summary>
        private static void ApplyGlassButton(Button b, Color baseColor, Color textColor)
        {
            bool hovered = false, pressed = false;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = Background;
            b.ForeColor = textColor;
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.Padding = new Padding(14, 6, 14, 6);
            b.Cursor = Cursors.Hand;
            b.AutoSize = true;
            b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.UseVisualStyleBackColor = false;

            // Clips the button to a pill so nothing outside the rounded path is drawn; the old
            // Region is disposed only after the new one is assigned, and zero-size buttons are
            // skipped.
            void ApplyPillRegion()
            {
                if (b.Width <= 0 || b.Height <= 0) return;
                using GraphicsPath path = RoundedPath(new Rectangle(0, 0, b.Width, b.Height), b.Height);
                Region old = b.Region;
                b.Region = new Region(path);
                old?.Dispose();
            }

            ApplyPillRegion();
            // The pill depends on the current size, so it is rebuilt on every resize, including
            // AutoSize growth.
            b.Resize += (_, _) => ApplyPillRegion();
            b.MouseEnter += (_, _) => { hovered = true; b.Invalidate(); };
            b.MouseLeave += (_, _) => { hovered = false; pressed = false; b.Invalidate(); };
            b.MouseDown += (_, _) => { pressed = true; b.Invalidate(); };
            b.MouseUp += (_, _) => { pressed = false; b.Invalidate(); };
            b.EnabledChanged += (_, _) => b.Invalidate();
            b.Paint += (_, e) => PaintGlassButton(b, e, baseColor, textColor, () => hovered, () => pressed);
        }

        private static void PaintGlassButton(Button b, PaintEventArgs e, Color baseColor, Color textColor,
            Func<bool> isHovered, Func<bool> isPressed)
        {
            // One pixel is taken off width and height so the 1-pixel rim drawn along the path
            // stays inside the clip region.
            Rectangle rect = new Rectangle(0, 0, b.Width - 1, b.Height - 1);
            if (rect.Width <= 0 || rect.Height <= 0) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Disabled buttons use Panel and ignore hover and press; when enabled, pressed wins
            // over hover, darkening by 12% instead of lightening by 10%.
            Color fill = b.Enabled ? baseColor : Panel;
            if (b.Enabled && isPressed()) fill = Darken(fill, 0.12f);
            else if (b.Enabled && isHovered()) fill = Lighten(fill, 0.10f);

            // The body is a vertical gradient from a lightened top to a darkened bottom; disabled
            // buttons get a much weaker highlight (6% rather than 28%), and the full height as
            // diameter gives semicircular ends.
            Color top = Lighten(fill, b.Enabled ? 0.28f : 0.06f);
            Color bottom = Darken(fill, 0.12f);
            int radius = rect.Height;

            using (GraphicsPath outer = RoundedPath(rect, radius))
            {
                using (LinearGradientBrush body = new LinearGradientBrush(rect, top, bottom, 90f))
                    g.FillPath(body, outer);
                // The shine covers the upper half, inset 2 px at the sides and 1 px at the top,
                // fading from alpha 70 to transparent; Math.Max keeps it at least 1 px each way.
                Rectangle topHalf = new Rectangle(rect.X + 2, rect.Y + 1, Math.Max(1, rect.Width - 4),
                    Math.Max(1, (rect.Height / 2) - 1));
                if (topHalf.Width > 0 && topHalf.Height > 0)
                {
                    using (GraphicsPath innerTop = RoundedPath(topHalf, topHalf.Height))
                    using (LinearGradientBrush shine = new LinearGradientBrush(
                        topHalf, Color.FromArgb(70, Color.White), Color.FromArgb(0, Color.White), 90f))
                    {
                        g.FillPath(shine, innerTop);
                    }
                }
                using Pen rim = new Pen(Color.FromArgb(45, Color.White), 1f);
                g.DrawPath(rim, outer);
            }

            Color txt = b.Enabled ? textColor : Muted;
            TextRenderer.DrawText(g, b.Text, b.Font, rect, txt,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Takes a diameter, clamped to the shorter side and to at least 2; e.g. a 100x30 rect with
        /// diameter 30 puts corner boxes at x 0 and 70, both at y 0, forming a pill.
        /// </summary>
        private static GraphicsPath RoundedPath(Rectangle rect, int diameter)
        {
            diameter = Math.Max(2, Math.Min(diameter, Math.Min(rect.Width, rect.Height)));
            GraphicsPath path = new GraphicsPath();
            Rectangle arc = new Rectangle(rect.X, rect.Y, diameter, diameter);
            path.AddArc(arc, 180f, 90f);
            arc.X = rect.Right - diameter;
            path.AddArc(arc, 270f, 90f);
            arc.Y = rect.Bottom - diameter;
            path.AddArc(arc, 0f, 90f);
            arc.X = rect.X;
            path.AddArc(arc, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        private static Color Lighten(Color c, float amount) => Blend(c, Color.White, amount);
        private static Color Darken(Color c, float amount) => Blend(c, Color.Black, amount);

        /// <summary>
        /// Moves each RGB channel the given fraction toward the target and keeps alpha; e.g. a
        /// channel of 100 lightened by 0.10 becomes 100 + (int)(155 * 0.10) = 115, the cast
        /// truncating.
        /// </summary>
        private static Color Blend(Color c, Color target, float amount)
        {
            amount = Math.Clamp(amount, 0f, 1f);
            int r = c.R + (int)((target.R - c.R) * amount);
            int g = c.G + (int)((target.G - c.G) * amount);
            int b = c.B + (int)((target.B - c.B) * amount);
            return Color.FromArgb(c.A, Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
        }

        /// <summary>
        /// Unlike RoundedPath this takes a radius, clamped to half the shorter side and to at least
        /// 1; e.g. a 40x20 rect with radius 15 is clamped to 10, giving diameter 20.
        /// </summary>
        public static GraphicsPath RoundedRectPath(Rectangle rect, int radius)
        {
            radius = Math.Max(1, Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2));
            int diameter = radius * 2;
            GraphicsPath path = new GraphicsPath();
            Rectangle arc = new Rectangle(rect.X, rect.Y, diameter, diameter);
            path.AddArc(arc, 180f, 90f);
            arc.X = rect.Right - diameter;
            path.AddArc(arc, 270f, 90f);
            arc.Y = rect.Bottom - diameter;
            path.AddArc(arc, 0f, 90f);
            arc.X = rect.X;
            path.AddArc(arc, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Two overlapping rings sized from the height only: each 62% of the height across,
        /// centered vertically, the second shifted right by 55% of a ring; strokes never drop below
        /// 1.5 px.
        /// </summary>
        public static void DrawChainLogo(Graphics g, RectangleF bounds, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float r = bounds.Height * 0.62f;
            using Pen pen = new Pen(color, Math.Max(1.5f, bounds.Height * 0.11f));
            RectangleF left = new RectangleF(bounds.Left, bounds.Top + (bounds.Height - r) / 2f, r, r);
            RectangleF right = new RectangleF(bounds.Left + r * 0.55f, bounds.Top + (bounds.Height - r) / 2f, r, r);
            g.DrawEllipse(pen, left);
            g.DrawEllipse(pen, right);
        }

        /// <summary>
        /// A ring 68% of the height across sits top-left; the handle starts just inside the ring's
        /// box at its lower right and ends at the bounds' bottom-right corner.
        /// </summary>
        public static void DrawSearchGlyph(Graphics g, RectangleF bounds, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float r = bounds.Height * 0.68f;
            using Pen pen = new Pen(color, Math.Max(1.5f, bounds.Height * 0.11f));
            RectangleF circle = new RectangleF(bounds.Left, bounds.Top, r, r);
            g.DrawEllipse(pen, circle);
            float hx = circle.Right - r * 0.12f;
            float hy = circle.Bottom - r * 0.12f;
            g.DrawLine(pen, hx, hy, bounds.Right, bounds.Bottom);
        }

        /// <summary>
        /// The screen takes the top 62% of the height with corners 14% of that; the stem runs from
        /// 6% of the height below it to 12% above the bottom, over a base spanning the middle 44%
        /// of the width.
        /// </summary>
        public static void DrawMonitorGlyph(Graphics g, RectangleF bounds, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using Pen pen = new Pen(color, Math.Max(1.5f, bounds.Height * 0.09f));
            float screenH = bounds.Height * 0.62f;
            using GraphicsPath screen = RoundedRectPath(Rectangle.Round(
                new RectangleF(bounds.Left, bounds.Top, bounds.Width, screenH)),
                Math.Max(1, (int)(screenH * 0.14f)));
            g.DrawPath(pen, screen);
            float stemTop = bounds.Top + screenH + bounds.Height * 0.06f;
            float cx = bounds.Left + bounds.Width / 2f;
            g.DrawLine(pen, cx, stemTop, cx, bounds.Bottom - bounds.Height * 0.12f);
            g.DrawLine(pen, bounds.Left + bounds.Width * 0.28f, bounds.Bottom - bounds.Height * 0.04f,
                       bounds.Right - bounds.Width * 0.28f, bounds.Bottom - bounds.Height * 0.04f);
        }

        public static void DrawBadgeGlyph(Graphics g, RectangleF circleBounds, char glyph, Color circleColor, Color glyphColor)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using SolidBrush circleBrush = new SolidBrush(circleColor);
            g.FillEllipse(circleBrush, circleBounds);
            Rectangle textRect = Rectangle.Round(circleBounds);
            TextRenderer.DrawText(g, glyph.ToString(), FontBadge, textRect, glyphColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        public static void DrawDivider(Graphics g, Rectangle bounds, Color color)
        {
            using Pen pen = new Pen(color, 1f);
            // Integer division puts the line at the vertical middle, e.g. top 10 and height 5 give
            // y = 12.
            int y = bounds.Top + bounds.Height / 2;
            g.DrawLine(pen, bounds.Left, y, bounds.Right, y);
        }
    }

    /// <summary>Slider sobre les colors del tema: sense highlight de sistema blanc.</summary>
    public sealed class ThemedSlider : Control
    {
        private int _minimum = 0;
        private int _maximum = 10;
        private int _value = 0;
        private bool _dragging;

        public event EventHandler ValueChanged;
        /// <summary>
        /// Changing a bound re-clamps the value through Value, so ValueChanged fires if it moves;
        /// Math.Clamp throws when minimum exceeds maximum, so set whichever bound keeps them
        /// ordered first.
        /// </summary>
        public int Minimum { get => _minimum; set { _minimum = value; Value = Math.Clamp(_value, _minimum, _maximum); Invalidate(); } }
        public int Maximum { get => _maximum; set { _maximum = value; Value = Math.Clamp(_value, _minimum, _maximum); Invalidate(); } }
        public int Value
        {
            get => _value;
            set
            {
                // Out-of-range input is clamped, and a value equal to the current one raises
                // neither a repaint nor ValueChanged.
                int nv = Math.Clamp(value, _minimum, _maximum);
                if (nv != _value) { _value = nv; Invalidate(); ValueChanged?.Invoke(this, EventArgs.Empty); }
            }
        }

        public ThemedSlider()
        {
            // UserPaint with double buffering leaves all drawing to OnPaint, and ResizeRedraw
            // repaints after a size change.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Height = 28;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Maps the value onto x between thumbRadius and width - thumbRadius; e.g. width 200,
        /// radius 14, range 0..10, value 5 gives 14 + 0.5 * 172 = 100. An empty range pins the
        /// thumb left.
        /// </summary>
        private float ValueToX(int width, int thumbRadius)
        {
            if (_maximum <= _minimum) return thumbRadius;
            float norm = (float)(_value - _minimum) / (_maximum - _minimum);
            return thumbRadius + norm * (width - 2 * thumbRadius);
        }

        /// <summary>
        /// Inverse of ValueToX, rounding to the nearest step and clamping past the ends; span is at
        /// least 1 to avoid dividing by zero. With the numbers above, x = 100 gives 86 / 172 = 0.5,
        /// hence 5.
        /// </summary>
        private void SetValueFromX(int x, int width, int thumbRadius)
        {
            float span = Math.Max(1, width - 2 * thumbRadius);
            float norm = Math.Clamp((x - thumbRadius) / span, 0f, 1f);
            Value = _minimum + (int)Math.Round(norm * (_maximum - _minimum));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            _dragging = true;
            // A click jumps the value to the pointer and starts a drag; the radius must match the
            // Height / 2 used in OnPaint.
            SetValueFromX(e.X, Width, Height / 2);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging) SetValueFromX(e.X, Width, Height / 2);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _dragging = false;
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush background = new SolidBrush(BackColor))
                g.FillRectangle(background, ClientRectangle);

            int thumbRadius = Height / 2;
            int trackThickness = 6;
            int trackY = (Height - trackThickness) / 2;
            float valueX = ValueToX(Width, thumbRadius);

            using (SolidBrush bgTrack = new SolidBrush(Theme.Panel2))
            {
                // The track is 6 px thick, inset by the thumb radius at both ends, with corner
                // radius half its thickness so its ends are round.
                g.FillRoundedRectangle(bgTrack, thumbRadius, trackY, Width - 2 * thumbRadius, trackThickness, trackThickness / 2f);

                // The accent fill runs from the track start to the thumb center and is skipped at
                // the minimum, where its width would be zero.
                if (valueX > thumbRadius)
                {
                    using (SolidBrush fillBrush = new SolidBrush(Theme.Accent))
                        g.FillRoundedRectangle(fillBrush, thumbRadius, trackY, valueX - thumbRadius, trackThickness, trackThickness / 2f);
                }

                // The thumb is 4 px smaller than the height and offset by 2 px, which centers it
                // on valueX; at height 28 its diameter is 24.
                using (SolidBrush thumb = new SolidBrush(Theme.Accent))
                    g.FillEllipse(thumb, valueX - thumbRadius + 2, 2, (thumbRadius - 2) * 2, (thumbRadius - 2) * 2);
            }
        }
    }

    internal static class GraphicsExtensions
    {
        /// <summary>
        /// Builds the same four-arc path in floats, using radius without clamping, and does nothing
        /// for a nonpositive width or height.
        /// </summary>
        public static void FillRoundedRectangle(this Graphics g, Brush brush, float x, float y, float width, float height, float radius)
        {
            if (width <= 0 || height <= 0) return;
            using (GraphicsPath path = new GraphicsPath())
            {
                float d = radius * 2f;
                path.AddArc(x, y, d, d, 180, 90);
                path.AddArc(x + width - d, y, d, d, 270, 90);
                path.AddArc(x + width - d, y + height - d, d, d, 0, 90);
                path.AddArc(x, y + height - d, d, d, 90, 90);
                path.CloseFigure();
                g.FillPath(brush, path);
            }
        }
    }
}
