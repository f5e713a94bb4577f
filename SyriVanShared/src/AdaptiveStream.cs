/*
 * Adjusts encoding quality, maximum frame dimension and send interval from per-frame feedback
 * passed to Observe, which is the only method that changes them. Streaks of slow or fast frames
 * are counted in shared fields, and only long streaks move quality and size, while a frame that
 * was not displayed cuts both at once.
 */
namespace SyriVan.Shared;

public sealed class AdaptiveStream
{
    // Lo que realmente llega al cliente (sobre-escritura TCP).
    public double DeliveredMbps { get; private set; }
    public int Quality { get; private set; } = 82;
    public int MaxDimension { get; private set; } = 2560;
    public int IntervalMilliseconds { get; private set; } = 25;
    private int good, bad;

    public void Observe(int bytes, double deliveryMs, double totalMs, bool displayed, bool moving)
    {
        if (!displayed)
        {
            Quality = Math.Max(55, Quality - 8); MaxDimension = Math.Max(960, MaxDimension - 320);
            good = 0; bad = 0; IntervalMilliseconds = 40;
            return;
        }
        if (!moving || bytes < 4096) return;

        // Converts to megabits per second: 100000 bytes delivered in 20 ms gives 800000 / 20000 =
        // 40, and the first sample seeds the average.
        var mbps = bytes * 8.0 / (Math.Max(1, deliveryMs) * 1000.0);
        DeliveredMbps = DeliveredMbps == 0 ? mbps : DeliveredMbps * 0.85 + mbps * 0.15;

        if (totalMs > 55) { bad++; good = 0; }
        else if (totalMs < 30) { good++; bad = 0; }
        else { good = 0; bad = 0; }

        if (bad >= 8)
        {
            Quality = Math.Max(55, Quality - 5);
            if (totalMs > 100 || Quality <= 65) MaxDimension = Math.Max(960, MaxDimension - 320);
            bad = 0;
        }
        if (good >= 45)
        {
            Quality = Math.Min(90, Quality + 2);
            if (Quality >= 84) MaxDimension = Math.Min(2560, MaxDimension + 160);
            good = 0;
        }
        IntervalMilliseconds = totalMs < 22 && DeliveredMbps > 12 ? 16 : totalMs < 45 ? 25 : 33;
    }
}
