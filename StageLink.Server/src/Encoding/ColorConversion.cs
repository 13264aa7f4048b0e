/*
 * Converts a BGRA image to NV12 in two parallel passes. The first writes a full-resolution luma
 * plane packed at width bytes per row. The second writes interleaved U/V pairs right after it, one
 * pair per 2x2 block.
 */
namespace StageLink.Server.Encoding;

/// <summary>
/// Fast managed BT.601 BGRA → NV12 conversion (limited-range studio swing).
/// Runs in parallel across rows.
/// </summary>
internal static class ColorConversion
{
    public static unsafe void BgraToNv12(IntPtr bgraBuffer, int strideBgra, int width, int height, IntPtr nv12Buffer, int strideNv12)
    {
        var srcAddr = bgraBuffer.ToInt64();
        var resultAddr = nv12Buffer.ToInt64();
        var uvBaseAddr = resultAddr + (long)width * height;
        var chromaWidth = width / 2;

        Parallel.For(0, height, row =>
        {
            var src = (byte*)(srcAddr + (long)row * strideBgra);
            var dst = (byte*)(resultAddr + (long)row * width);

            for (var x = 0; x < width; x++)
            {
                var p = src + x * 4;
                var b = p[0];
                var g = p[1];
                var r = p[2];
                // Because + binds tighter than >>, adding 128 rounds to nearest. White
                // (255,255,255) gives 56228 >> 8 = 219, then plus 16 = 235.
                var yy = (66 * r + 129 * g + 25 * b + 128 >> 8) + 16;
                dst[x] = (byte)Math.Clamp(yy, 0, 255);
            }
        });

        Parallel.For(0, height / 2, cRow =>
        {
            // Each chroma pair comes from the top-left pixel of its 2x2 block, on even rows and
            // even columns. An odd last row or column adds no chroma.
            var src = (byte*)(srcAddr + (long)(cRow * 2) * strideBgra);
            var dst = (byte*)(uvBaseAddr + (long)cRow * chromaWidth * 2L);

            for (var x = 0; x < chromaWidth; x++)
            {
                var srcPx = src + x * 2 * 4;
                var b = srcPx[0];
                var g = srcPx[1];
                var r = srcPx[2];
                var u = (-38 * r - 74 * g + 112 * b + 128 >> 8) + 128;
                var v = (112 * r - 94 * g - 18 * b + 128 >> 8) + 128;
                dst[x * 2] = (byte)Math.Clamp(u, 0, 255);
                dst[x * 2 + 1] = (byte)Math.Clamp(v, 0, 255);
            }
        });
    }
}
