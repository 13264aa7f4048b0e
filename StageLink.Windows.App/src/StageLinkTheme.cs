/*
 * Holds the shared colors, fonts and GDI+ drawing helpers used by the app's custom-painted UI.
 * RoundedPath is the base shape: RoundedRegion, the glass buttons and the monitor and device
 * glyphs all build their outlines from it, and Lighten and Darken shade a button from one base
 * color. StyleGlassButton ties mouse events to hover and pressed flags for each button, and its
 * Paint handler reads them through closures. The chain, monitor and device glyphs size everything
 * from the bounds they are given. Every public drawing method turns on antialiasing on the
 * caller's Graphics and leaves it on.
 */
using System.Drawing.Drawing2D;

namespace StageLink.Windows.App;

internal static class StageLinkTheme
{
    /// <summary>
    /// Static readonly colors are created once and shared by every caller; the *Text colors are the
    /// foregrounds meant for their matching accent fills.
    /// </summary>
    public static readonly Color Background = ColorTranslator.FromHtml("#05070a");
    public static readonly Color Panel = ColorTranslator.FromHtml("#0c1118");
    public static readonly Color Panel2 = ColorTranslator.FromHtml("#111821");
    public static readonly Color Border = ColorTranslator.FromHtml("#1c2530");
    public static readonly Color Text = ColorTranslator.FromHtml("#f6f1e8");
    public static readonly Color Muted = ColorTranslator.FromHtml("#b8c0ca");
    public static readonly Color Blue = ColorTranslator.FromHtml("#4FA8FF");
    public static readonly Color BlueText = ColorTranslator.FromHtml("#06121f");
    public static readonly Color Amber = ColorTranslator.FromHtml("#f3c35b");
    public static readonly Color AmberText = ColorTranslator.FromHtml("#171104");
    public static readonly Color Danger = ColorTranslator.FromHtml("#ffb1a3");
    public static readonly Color DangerText = ColorTranslator.FromHtml("#1a0705");

    /// <summary>
    /// Font instances are shared process-wide, so callers must use them as they are and not dispose
    /// them.
    /// </summary>
    public static readonly Font FontWordmark = new("Segoe UI", 12f, FontStyle.Bold);
    public static readonly Font FontQuestion = new("Segoe UI", 15f, FontStyle.Bold);
    public static readonly Font FontCardTitle = new("Segoe UI", 12.5f, FontStyle.Bold);
    public static readonly Font FontCardDesc = new("Segoe UI", 9.5f, FontStyle.Regular);
    public static readonly Font FontBody = new("Segoe UI", 10.5f, FontStyle.Bold);
    public static readonly Font FontDetails = new("Consolas", 9.5f, FontStyle.Regular);
    public static readonly Font FontFooter = new("Segoe UI", 8f, FontStyle.Regular);
    public static readonly Font FontButton = new("Segoe UI", 10f, FontStyle.Regular);
    public static readonly Font FontBadge = new("Segoe UI", 15f, FontStyle.Bold);
    public static readonly Font FontClose = new("Segoe UI", 12f, FontStyle.Regular);
    public static readonly Font FontHeroWordmark = new("Segoe UI", 34f, FontStyle.Bold);
    public static readonly Font FontHeroTag = new("Segoe UI", 8.5f, FontStyle.Bold);

    /// <summary>
    /// Builds a closed rounded rectangle clockwise from four quarter arcs; AddArc joins each arc to
    /// the one before with a straight edge, which forms the sides.
    /// </summary>
    public static GraphicsPath RoundedPath(Rectangle rect, int radius)
    {
        // The radius is clamped to between 1 and half the shorter side, so a 100x40 rect asked for
        // radius 30 gets 20, which gives fully round ends; a rect under 2 px on a side still gets
        // radius 1.
        radius = Math.Max(1, Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2));
        var d = radius * 2;
        var path = new GraphicsPath();
        var arc = new Rectangle(rect.X, rect.Y, d, d);
        // The arc box moves top-left, then top-right, then bottom-right, then bottom-left, and
        // each move changes only one coordinate, so these steps must stay in this order.
        path.AddArc(arc, 180, 90);
        arc.X = rect.Right - d;
        path.AddArc(arc, 270, 90);
        arc.Y = rect.Bottom - d;
        path.AddArc(arc, 0, 90);
        arc.X = rect.X;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Builds a window or control clip region at the origin, with each side forced to at least 1 px
    /// so an empty size still yields a valid path.
    /// </summary>
    public static System.Drawing.Region RoundedRegion(Size size, int radius)
    {
        using var path = RoundedPath(new Rectangle(0, 0, Math.Max(1, size.Width), Math.Max(1, size.Height)), radius);
        return new System.Drawing.Region(path);
    }

    public static Color Lighten(Color c, float amount) => Blend(c, Color.White, amount);
    public static Color Darken(Color c, float amount) => Blend(c, Color.Black, amount);

    /// <summary>
    /// Moves each RGB channel a fraction of the way toward the target and keeps the alpha; amounts
    /// outside 0..1 are clamped first.
    /// </summary>
    private static Color Blend(Color c, Color target, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        // The int cast truncates toward zero, so the result rounds toward the original color:
        // R=100 lightened by 0.2 gives 100+31=131, and darkened by 0.12 gives 100-12=88.
        var r = c.R + (int)((target.R - c.R) * amount);
        var g = c.G + (int)((target.G - c.G) * amount);
        var b = c.B + (int)((target.B - c.B) * amount);
        return Color.FromArgb(c.A, Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
    }

    /// <summary>
    /// Turns a standard Button into a pill-shaped gradient button. Each call attaches a new set of
    /// handlers, so calling it twice on one button makes it paint twice.
    /// </summary>
    public static void StyleGlassButton(Button b, Color baseColor, Color textColor)
    {
        // These locals are captured by the closures below, so each styled button keeps its own
        // hover and pressed state.
        var hovered = false;
        var pressed = false;
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        // The form background color fills the area outside the rounded shape, so the corners blend
        // in.
        b.BackColor = Background;
        b.ForeColor = textColor;
        b.Font = FontButton;
        b.TextAlign = ContentAlignment.MiddleCenter;
        b.Cursor = Cursors.Hand;
        b.UseVisualStyleBackColor = false;
        b.TabStop = false;

        b.MouseEnter += (_, _) => { hovered = true; b.Invalidate(); };
        // Leaving also clears pressed, so dragging off a held button drops the pressed look.
        b.MouseLeave += (_, _) => { hovered = false; pressed = false; b.Invalidate(); };
        b.MouseDown += (_, _) => { pressed = true; b.Invalidate(); };
        b.MouseUp += (_, _) => { pressed = false; b.Invalidate(); };

        // The flags go in as delegates so each repaint reads their current values, not the values
        // at setup time.
        b.Paint += (_, e) => PaintGlassButton(b, e, baseColor, textColor, () => hovered, () => pressed);
    }

    private static void PaintGlassButton(Button b, PaintEventArgs e, Color baseColor, Color textColor, Func<bool> isHovered, Func<bool> isPressed)
    {
        // Shrinking by one pixel keeps the right and bottom of the 1 px border stroke inside the
        // client area.
        var rect = new Rectangle(0, 0, b.Width - 1, b.Height - 1);
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var fillColor = baseColor;
        // Pressed wins over hovered; a pressed button is darkened even while the mouse is over it.
        if (isPressed()) fillColor = Darken(fillColor, 0.12f);
        else if (isHovered()) fillColor = Lighten(fillColor, 0.1f);

        // The vertical gradient runs from 22% lighter at the top to 10% darker at the bottom of
        // the state-adjusted color.
        var top = Lighten(fillColor, 0.22f);
        var bottom = Darken(fillColor, 0.1f);

        // A radius of half the height makes semicircular ends: a 120x36 button gives a 119x35 rect
        // and radius 17.
        using var path = RoundedPath(rect, rect.Height / 2);
        using (var bg = new LinearGradientBrush(rect, top, bottom, 90f))
        {
            g.FillPath(bg, path);
        }

        // The sheen covers about the top half, inset 2 px at the sides and 1 px at the top, and
        // fades from 60 alpha white to clear; for the 35 px rect above it is 115x16.
        var sheenRect = new Rectangle(rect.X + 2, rect.Y + 1, Math.Max(1, rect.Width - 4), Math.Max(1, rect.Height / 2 - 1));
        if (sheenRect.Width > 0 && sheenRect.Height > 0)
        {
            using var sheenPath = RoundedPath(sheenRect, sheenRect.Height / 2);
            using var sheenBrush = new LinearGradientBrush(
                sheenRect,
                Color.FromArgb(60, Color.White),
                Color.FromArgb(0, Color.White),
                90f);
            g.FillPath(sheenBrush, sheenPath);
        }

        // The faint white outline is drawn after both fills so it stays on top of the sheen.
        using var border = new Pen(Color.FromArgb(40, Color.White), 1f);
        g.DrawPath(border, path);

        // Text is drawn last and centered in the full rect, so it sits over the gradient and
        // sheen.
        TextRenderer.DrawText(
            g,
            b.Text,
            b.Font,
            rect,
            textColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Draws two overlapping rings, each 62% of the height and centered vertically.
    /// </summary>
    public static void DrawChainLogo(Graphics g, RectangleF bounds, Color color)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var ringDiameter = bounds.Height * 0.62f;
        // Stroke width is 11% of the height but never under 1.5 px; a 20 px height gives 2.2 px.
        using var pen = new Pen(color, Math.Max(1.5f, bounds.Height * 0.11f));
        var left = new RectangleF(bounds.Left, bounds.Top + (bounds.Height - ringDiameter) / 2f, ringDiameter, ringDiameter);
        // The right ring starts 55% of a diameter to the right, so the rings overlap by 45% of
        // their diameter (about 5.6 px at 20 px height).
        var right = new RectangleF(bounds.Left + ringDiameter * 0.55f, bounds.Top + (bounds.Height - ringDiameter) / 2f, ringDiameter, ringDiameter);
        g.DrawEllipse(pen, left);
        g.DrawEllipse(pen, right);
    }

    // Soft glow: a wide translucent halo stamped under a crisp line in the same color.
    private static void DrawGlowLine(Graphics g, Color color, float glowWidth, float crispWidth, PointF p1, PointF p2)
    {
        using (var halo = new Pen(Color.FromArgb(30, color), glowWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawLine(halo, p1, p2);
        }
        using (var crisp = new Pen(color, crispWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawLine(crisp, p1, p2);
        }
    }

    /// <summary>
    /// Same halo-then-crisp layering as DrawGlowLine, for a whole path, with round joins so the
    /// corners stay smooth.
    /// </summary>
    private static void DrawGlowPath(Graphics g, GraphicsPath path, Color color, float glowWidth, float crispWidth)
    {
        using (var halo = new Pen(Color.FromArgb(30, color), glowWidth) { LineJoin = LineJoin.Round })
        {
            g.DrawPath(halo, path);
        }
        using (var crisp = new Pen(color, crispWidth) { LineJoin = LineJoin.Round })
        {
            g.DrawPath(crisp, path);
        }
    }

    /// <summary>
    /// The translucent outline halo is drawn first, and the solid fill then covers its inner half.
    /// </summary>
    private static void DrawGlowTriangle(Graphics g, PointF tip, PointF baseA, PointF baseB, Color color, float glowWidth)
    {
        var pts = new[] { tip, baseA, baseB };
        using (var halo = new Pen(Color.FromArgb(30, color), glowWidth) { LineJoin = LineJoin.Round })
        {
            g.DrawPolygon(halo, pts);
        }
        using (var fill = new SolidBrush(color))
        {
            g.FillPolygon(fill, pts);
        }
    }

    /// <summary>
    /// Draws a filled disc on top of a translucent ring halo, the same way as the triangle helper.
    /// </summary>
    private static void DrawGlowFilledCircle(Graphics g, RectangleF rect, Color color, float glowWidth)
    {
        using (var halo = new Pen(Color.FromArgb(30, color), glowWidth))
        {
            g.DrawEllipse(halo, rect);
        }
        using (var fill = new SolidBrush(color))
        {
            g.FillEllipse(fill, rect);
        }
    }

    /// <summary>
    /// Draws a monitor with a stand and a right-pointing arrow, either as plain strokes or with a
    /// glow.
    /// </summary>
    public static void DrawMonitorGlyph(Graphics g, RectangleF bounds, Color color, bool withGlow = false)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Line width is 9% of the height, at least 1.5 px, and the glow is 1.7 times that: a 40 px
        // box gives 3.6 px lines and a 6.12 px glow.
        var lineW = Math.Max(1.5f, bounds.Height * 0.09f);
        var glowW = lineW * 1.7f;
        // The screen takes the top-left 72% by 78% of the bounds, which leaves the right strip for
        // the arrow; Rectangle.Round snaps it to whole pixels.
        var screenW = bounds.Width * 0.72f;
        var screenH = bounds.Height * 0.78f;
        var screen = new RectangleF(bounds.Left, bounds.Top, screenW, screenH);
        var radius = Math.Max(1, (int)(screenH * 0.14f));
        using var screenPath = RoundedPath(Rectangle.Round(screen), radius);

        // The foot bar sits at 90% of the height, and its ends are at 26% and 74% of the screen
        // width.
        var footY = bounds.Top + screenH + bounds.Height * 0.12f;
        var centerX = bounds.Left + screenW / 2f;
        var stemTop = new PointF(centerX, screen.Bottom);
        var stemBottom = new PointF(centerX, footY);
        var footA = new PointF(bounds.Left + screenW * 0.26f, footY);
        var footB = new PointF(bounds.Left + screenW * 0.74f, footY);

        // Arrow leaving the display's right edge, with a triangular head pointing right.
        var tipY = bounds.Top + screenH * 0.46f;
        var tipX = bounds.Right;
        // The head takes 32% of the gap between the screen's right edge and the bounds; a 40x40
        // box has an 11.2 px gap, a 3.58 px head and a 2.81 px half-height.
        var headLength = (tipX - screen.Right) * 0.32f;
        var halfHeight = screenH * 0.09f;
        var shaftStart = new PointF(screen.Right, tipY);
        var shaftEnd = new PointF(tipX - headLength, tipY);
        var tip = new PointF(tipX, tipY);
        var baseTopVertex = new PointF(tipX - headLength, tipY - halfHeight);
        var baseBottomVertex = new PointF(tipX - headLength, tipY + halfHeight);

        // The glow branch draws each part as a halo under a crisp stroke; the plain branch draws
        // them all with one round-capped pen.
        if (withGlow)
        {
            DrawGlowPath(g, screenPath, color, glowW, lineW);
            DrawGlowLine(g, color, glowW, lineW, stemTop, stemBottom);
            DrawGlowLine(g, color, glowW, lineW, footA, footB);
            DrawGlowLine(g, color, glowW, lineW, shaftStart, shaftEnd);
            DrawGlowTriangle(g, tip, baseTopVertex, baseBottomVertex, color, glowW);
        }
        else
        {
            using var pen = new Pen(color, lineW) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawPath(pen, screenPath);
            g.DrawLine(pen, stemTop, stemBottom);
            g.DrawLine(pen, footA, footB);
            g.DrawLine(pen, shaftStart, shaftEnd);
            using var fillBrush = new SolidBrush(color);
            g.FillPolygon(fillBrush, new[] { tip, baseTopVertex, baseBottomVertex });
        }
    }

    /// <summary>
    /// Uses the same monitor and stand layout as DrawMonitorGlyph, but puts a user badge at the
    /// top-right corner instead of the arrow.
    /// </summary>
    public static void DrawMonitorUserGlyph(Graphics g, RectangleF bounds, Color color, bool withGlow = false)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var lineW = Math.Max(1.5f, bounds.Height * 0.09f);
        var glowW = lineW * 1.7f;
        var screenW = bounds.Width * 0.72f;
        var screenH = bounds.Height * 0.78f;
        var screen = new RectangleF(bounds.Left, bounds.Top, screenW, screenH);
        var radius = Math.Max(1, (int)(screenH * 0.14f));
        using var screenPath = RoundedPath(Rectangle.Round(screen), radius);

        var footY = bounds.Top + screenH + bounds.Height * 0.12f;
        var centerX = bounds.Left + screenW / 2f;
        var stemTop = new PointF(centerX, screen.Bottom);
        var stemBottom = new PointF(centerX, footY);
        var footA = new PointF(bounds.Left + screenW * 0.26f, footY);
        var footB = new PointF(bounds.Left + screenW * 0.74f, footY);

        // Filled disc overlapping the display's top-right corner.
        var headDiameter = screenH * 0.39f;
        // The disc is 39% of the screen height, with 62% of its width to the left of the screen's
        // right edge and 30% above its top.
        var head = new RectangleF(
            screen.Right - headDiameter * 0.62f,
            screen.Top - headDiameter * 0.30f,
            headDiameter,
            headDiameter);

        if (withGlow)
        {
            DrawGlowPath(g, screenPath, color, glowW, lineW);
            DrawGlowLine(g, color, glowW, lineW, stemTop, stemBottom);
            DrawGlowLine(g, color, glowW, lineW, footA, footB);
            DrawGlowFilledCircle(g, head, color, glowW);
        }
        else
        {
            using var pen = new Pen(color, lineW) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawPath(pen, screenPath);
            g.DrawLine(pen, stemTop, stemBottom);
            g.DrawLine(pen, footA, footB);
            using var fill = new SolidBrush(color);
            g.FillEllipse(fill, head);
        }

        // Person silhouette (head and shoulders) carved into the disc in the panel color.
        using var panelBrush = new SolidBrush(Panel);

        // The silhouette is drawn after both branches, so it cuts through the disc either way; the
        // cut only blends in when the glyph sits on the Panel color.
        var personHeadSize = headDiameter * 0.36f;
        var headCx = head.X + head.Width / 2f;
        var personHeadTop = head.Y + head.Height * 0.2f;
        var personHead = new RectangleF(headCx - personHeadSize / 2f, personHeadTop, personHeadSize, personHeadSize);
        g.FillEllipse(panelBrush, personHead);

        // The shoulders are the top half of a circle 1.8 times the head size, starting 10% of a
        // head size above the head's bottom so the two shapes join.
        var shouldersSize = personHeadSize * 1.8f;
        var shoulders = new RectangleF(headCx - shouldersSize / 2f, personHead.Bottom - personHeadSize * 0.1f, shouldersSize, shouldersSize);
        using var crop = new GraphicsPath();
        crop.AddArc(shoulders, 180f, 180f);
        crop.CloseFigure();
        g.FillPath(panelBrush, crop);
    }

    /// <summary>
    /// Outlines the whole bounds as a rounded rect with a 22% radius and draws a dot near the
    /// bottom center; the pen is centered on the path, so half the stroke falls outside the bounds.
    /// </summary>
    public static void DrawDeviceGlyph(Graphics g, RectangleF bounds, Color color)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(color, Math.Max(1.5f, bounds.Width * 0.12f));
        using var path = RoundedPath(Rectangle.Round(bounds), Math.Max(1, (int)(bounds.Width * 0.22f)));
        g.DrawPath(pen, path);
        // The dot's top sits 1.8 dot sizes above the bottom, which leaves 0.8 dot sizes of space
        // below it.
        var dotSize = Math.Max(2f, bounds.Width * 0.14f);
        var dot = new RectangleF(
            bounds.Left + bounds.Width / 2f - dotSize / 2f,
            bounds.Bottom - dotSize * 1.8f,
            dotSize,
            dotSize);
        using var fill = new SolidBrush(color);
        g.FillEllipse(fill, dot);
    }

    /// <summary>
    /// A wide faint stroke under a thin bright one makes a glow. Strong raises the alphas from
    /// 45/150 to 90/230.
    /// </summary>
    public static void DrawGlowBorder(Graphics g, GraphicsPath path, Color accent, bool strong)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var outer = new Pen(Color.FromArgb(strong ? 90 : 45, accent), 4f);
        using var inner = new Pen(Color.FromArgb(strong ? 230 : 150, accent), 1.4f);
        g.DrawPath(outer, path);
        g.DrawPath(inner, path);
    }

    /// <summary>
    /// Fills the circle, then centers one character in FontBadge on it; the bounds are rounded to
    /// whole pixels because TextRenderer takes a Rectangle.
    /// </summary>
    public static void DrawBadgeGlyph(Graphics g, RectangleF circleBounds, char glyph, Color circleColor, Color glyphColor)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var brush = new SolidBrush(circleColor))
        {
            g.FillEllipse(brush, circleBounds);
        }

        var c = Rectangle.Round(circleBounds);
        TextRenderer.DrawText(
            g,
            glyph.ToString(),
            FontBadge,
            c,
            glyphColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
