namespace StageLink.Client.Decoding;

internal static class ColorConversion
{
    /// <summary>
    /// Convierte NV12 → BGRA escribiendo directamente al buffer destino.
    /// Usa aritmética entera en vez de float y Parallel.For para repartir las filas
    /// entre los cores de CPU.
    /// </summary>
    /// <param name="nv12Ptr">Puntero al buffer NV12 fuente (Y plane seguido de UV interleaved)</param>
    /// <param name="width">Ancho de la imagen en píxeles</param>
    /// <param name="height">Alto de la imagen en píxeles</param>
    /// <param name="lumaStride">Bytes entre filas de luma</param>
    /// <param name="bgraPtr">Puntero al buffer BGRA destino</param>
    /// <param name="bgraStride">Bytes entre filas de BGRA</param>
    public static unsafe void Nv12ToBgraDirect(nint nv12Ptr, int width, int height, int lumaStride, nint bgraPtr, int bgraStride)
    {
        // Guardamos direcciones como int64 para usarlas dentro del lambda.
        long nv12Addr = nv12Ptr.ToInt64();
        long bgraAddr = bgraPtr.ToInt64();
        // The UV plane begins right after height luma rows, so the chroma stride is assumed equal
        // to lumaStride.
        int ySize = lumaStride * height;
        // Rows write disjoint destination rows, so they can run in parallel without locking; the
        // pointers must stay valid until this returns.
        Parallel.For(0, height, row =>
        {
            byte* srcRowY = (byte*)(nv12Addr + (long)row * lumaStride);          // Luma de esta fila
            // Two luma rows share one chroma row: rows 4 and 5 both read UV row 2.
            byte* srcRowUV = (byte*)(nv12Addr + ySize + (long)(row / 2) * lumaStride); // UV de la fila padre (NV12: UV rows = Y rows / 2)
            byte* dstRow = (byte*)(bgraAddr + (long)row * bgraStride);
            for (int x = 0; x < width; x++)
            {
                byte Y = srcRowY[x];
                // Rounds x down to even: pixels 6 and 7 both read U at 6 and V at 7.
                int uvIdx = (x / 2) * 2; // Cada par de píxeles comparte U,V
                byte U = srcRowUV[uvIdx];
                byte V = srcRowUV[uvIdx + 1];
                // BT.601 limited-range. Integer math (fixed-point >>8).
                int c = Y - 16, cu = U - 128, cv = V - 128;
                // Coefficients are BT.601 factors times 256 with +128 for rounding: Y=235, U=V=128
                // gives (298*219+128)>>8 = 255.
                int r = (298 * c + 409 * cv + 128) >> 8;
                int g = (298 * c - 100 * cu - 208 * cv + 128) >> 8;
                int b = (298 * c + 516 * cu + 128) >> 8;
                int dstIdx = x * 4;
                // Clamping is needed because limited-range input outside 16..235 can push results
                // below 0 or above 255.
                dstRow[dstIdx + 0] = (byte)Math.Clamp(b, 0, 255);
                dstRow[dstIdx + 1] = (byte)Math.Clamp(g, 0, 255);
                dstRow[dstIdx + 2] = (byte)Math.Clamp(r, 0, 255);
                // Alpha is always opaque; bytes land in B, G, R, A order.
                dstRow[dstIdx + 3] = 255;
            }
        });
    }
}
