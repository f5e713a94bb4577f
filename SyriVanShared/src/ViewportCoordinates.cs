namespace SyriVan.Shared;

public static class ViewportCoordinates
{
    /// <summary>
    /// Maps a pixel to 0..10000 across the full surface; for example pixel 959 of length 1920 gives
    /// 959*10000/1919 = 4997.
    /// </summary>
    public static int Normalize(int pixel, int length)
    {
        // La captura siempre es la superficie completa, con o sin barras.
        // No se reubica el origen visible después del host.
        if (length <= 1) return 0;
        // The long product avoids overflow for large lengths; out-of-range pixels are clamped to
        // the edges.
        return (int)(Math.Max(0, Math.Min(length - 1, pixel)) * 10000L / (length - 1));
    }
}
