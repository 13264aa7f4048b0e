using System.Drawing.Imaging;

namespace StageLink.Server.Capture;

/// <summary>
/// Une image de l'ecran (BGRA 32 bits) partagee par compteur de references : celui qui la
/// recoit possede une reference, <see cref="AddRef"/> en prend une autre, chaque Dispose en
/// rend une ; l'image est liberee avec la derniere.
/// </summary>
public sealed class CapturedFrame : IDisposable
{
    private int _references = 1;

    public Bitmap Bitmap { get; }
    public int Width => Bitmap.Width;
    public int Height => Bitmap.Height;
    /// <summary>UTC time of the capture.</summary>
    public DateTime Timestamp { get; }
    /// <summary>Time spent copying the screen.</summary>
    public double CaptureMs { get; }
    /// <summary>Time since the previous capture.</summary>
    public double CaptureDeltaMs { get; }
    /// <summary>Capture ticks skipped before this frame because the previous copy overran.</summary>
    public int ThrottleDropped { get; }

    public CapturedFrame(Bitmap bitmap, DateTime timestamp, double captureMs, double rawDeltaMs, int throttleDropped)
    {
        Bitmap = bitmap;
        Timestamp = timestamp;
        CaptureMs = captureMs;
        CaptureDeltaMs = rawDeltaMs;
        ThrottleDropped = throttleDropped;
    }

    public void AddRef() => Interlocked.Increment(ref _references);

    public void Dispose()
    {
        if (Interlocked.Decrement(ref _references) == 0) Bitmap.Dispose();
    }

    /// <summary>Locks the pixels for reading (32 bpp BGRA); the caller unlocks them.</summary>
    public BitmapData LockBits() => Bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
}
