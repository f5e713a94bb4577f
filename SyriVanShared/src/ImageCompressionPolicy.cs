/*
 * Decides between lossless and JPEG encoding. TryLossless samples up to about 32 points per axis
 * and counts pixels whose first three bytes match their right neighbour. It returns true when at
 * least 65% match. For a width of 100 the step is 3.
 */
namespace SyriVan.Shared;

public static class ImageCompressionPolicy
{
    public static bool TryLossless(byte[] pixels, int strideWidth, int x, int y, int width, int height)
    {
        if (strideWidth < 1 || x < 0 || y < 0 || width < 1 || height < 1 || x + (long)width > strideWidth || (y + (long)height) * strideWidth * 4 > pixels.Length) throw new ArgumentException("Región de compresión inválida.");
        var equal = 0;
        var total = 0;
        var xStep = Math.Max(1, width / 32);
        var yStep = Math.Max(1, height / 32);
        for (var sampleY = y; sampleY < y + height; sampleY += yStep)
            for (var sampleX = x; sampleX < x + width - 1; sampleX += xStep)
            {
                var first = (sampleY * strideWidth + sampleX) * 4;
                if (pixels[first] == pixels[first + 4] && pixels[first + 1] == pixels[first + 5] && pixels[first + 2] == pixels[first + 6]) equal++;
                total++;
            }
        return total > 0 && equal * 100L >= total * 65;
    }

    /// <summary>
    /// A zero PNG size never wins, and a tie goes to PNG.
    /// </summary>
    public static bool PreferLossless(long jpegBytes, long pngBytes) => pngBytes > 0 && pngBytes <= jpegBytes;
}
