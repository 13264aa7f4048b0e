using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace StageLink.Server;

/// <summary>
/// Pop-in de l'icône du splash.
/// </summary>
internal static class SplashAnimation
{
    private const int FinalSize = 72;
    private const int DurationMs = 450;

    /// <summary>
    /// Charge l'icône (embarquée dans l'exe) comme image du PictureBox, centrée une première
    /// fois.
    /// </summary>
    public static PictureBox AddLogo(Form splash, int bottomReservedHeight)
    {
        // The bitmap is a copy, so the icon is released once it is made.
        using Icon? icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var pb = new PictureBox
        {
            Image = icon?.ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
        };
        // Size 1 rather than 0 keeps the picture box valid before the animation starts.
        PositionLogo(splash, pb, bottomReservedHeight, 1);
        splash.Controls.Add(pb);
        pb.BringToFront();
        return pb;
    }

    /// <summary>
    /// Animation bloquante du logo (taille + centrage à chaque frame) jusqu'à <see cref="DurationMs"/>.
    /// </summary>
    public static void PlayPopIn(Form splash, PictureBox logo, int bottomReservedHeight)
    {
        var sw = Stopwatch.StartNew();
        // Blocks the calling UI thread; DoEvents keeps the form painting and responsive during the
        // 450 ms.
        while (sw.ElapsedMilliseconds < DurationMs)
        {
            double t = Math.Min(1, sw.Elapsed.TotalMilliseconds / DurationMs);
            // Max(1, ...) keeps the size positive near t = 0, where the curve starts at 0; at t =
            // 0.8 the curve is about 1.09, giving 78 pixels.
            int size = Math.Max(1, (int)(FinalSize * EaseOutBack(t)));
            PositionLogo(splash, logo, bottomReservedHeight, size);
            splash.Refresh();
            Application.DoEvents();
        }
        // The loop can exit before t reaches exactly 1, so the final size is applied explicitly.
        PositionLogo(splash, logo, bottomReservedHeight, FinalSize);
        splash.Refresh();
    }

    private static void PositionLogo(Form splash, PictureBox logo, int bottomReservedHeight, int size)
    {
        logo.Size = new Size(size, size);
        int verticalSpace = splash.ClientSize.Height - bottomReservedHeight;
        logo.Location = new Point(
            (splash.ClientSize.Width - size) / 2,
            Math.Max(0, (verticalSpace - size) / 2));
    }

    /// <summary>
    /// Courbe "ease-out-back" : monte vite puis rebondit très légèrement (~10%) avant de se
    /// stabiliser exactement sur 1.0 (taille finale = exactement <see cref="FinalSize"/>).
    /// </summary>
    private static double EaseOutBack(double t)
    {
        const double overshoot = 1.70158;
        double u = t - 1;
        // With u = t - 1, t = 0 gives 0 and t = 1 gives exactly 1; the cubic plus quadratic term
        // produces the overshoot in between.
        return 1 + (overshoot + 1) * u * u * u + overshoot * u * u;
    }
}
