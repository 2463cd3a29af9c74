using CueDirector.Models;

namespace CueDirector.Services;

/// <summary>
/// Pure color-math for pixel strands — given a strand's look and the elapsed time in that look,
/// produces the per-channel DMX buffer to send. No I/O and no shared state; everything
/// is driven by its inputs. Static-mode looks and animated-mode ticks both go through this class.
/// </summary>
public static class PixelEffectRenderer
{
    /// <summary>Hard cap on Scroll LEFT/RIGHT speed: pixels per second at Speed 100 — exactly 6
    /// seconds to traverse a standard 180 px strand at maximum speed.</summary>
    private const double MaxScrollPixelsPerSecond = 30.0;

    /// <summary>Hard cap on Sparkle speed: how many times per second the lit pixels re-roll their
    /// random positions at Speed 100.</summary>
    private const double MaxSparkleReRollsPerSecond = 15.0;

    /// <summary>Hard cap on Pulse speed: how many full brightness cycles per second (the period
    /// starts at 0.5s per cycle at Speed 100 — a 2Hz heartbeat at max).</summary>
    private const double MaxPulseCyclesPerSecond = 2.0;

    /// <summary>
    /// Only these modes change with elapsed time and need re-rendering each tick. SingleColor and
    /// SplitColors are static.
    /// </summary>
    public static bool IsAnimated(PixelEffectMode mode) => mode is
        PixelEffectMode.ScrollLeft or PixelEffectMode.ScrollRight or
        PixelEffectMode.SplitToCenter or PixelEffectMode.SplitFromCenter or
        PixelEffectMode.Sparkle or PixelEffectMode.Pulse;

    /// <summary>Render the strand's full DMX channel array for the given look at the given time
    /// offset. Channel layout matches DMX fixtures: ChannelsPerPixel({Rgb, Rgbw}) channels per
    /// pixel, interleaved R,G,B[,W], total PixelCount × bpp bytes. The first byte is channel 1
    /// (DMX address 1) of the strand's first universe.</summary>
    public static byte[] Render(PixelStrand strand, PixelLook look, double elapsedSeconds)
    {
        var bpp = PixelStrand.ChannelsPerPixel(strand.PixelType);
        // A negative PixelCount is treated as zero, which yields an empty buffer.
        var count = Math.Max(0, strand.PixelCount);
        var buf = new byte[count * bpp];
        if (count == 0) return buf;

        var colors = ParseColors(look.Colors);
        // With no parseable colours the strand renders black, and colors[0] is always valid below.
        if (colors.Count == 0) colors.Add((0, 0, 0));

        switch (look.Mode)
        {
            case PixelEffectMode.SingleColor:
                for (int i = 0; i < count; i++) WritePixel(buf, i, bpp, colors[0]);
                break;

            case PixelEffectMode.SplitColors:
            {
                var second = colors.Count > 1 ? colors[1] : colors[0];
                // For odd counts the second colour gets the extra pixel: 5 pixels gives 2 first
                // and 3 second.
                int half = count / 2;
                for (int i = 0; i < count; i++) WritePixel(buf, i, bpp, i < half ? colors[0] : second);
                break;
            }

            case PixelEffectMode.ScrollLeft:
            case PixelEffectMode.ScrollRight:
            {
                // Offset is in pixels. For example, Speed 50 after 4 s gives 4 × 0.5 × 30 = 60 px.
                double offset = elapsedSeconds * (look.Speed / 100.0) * MaxScrollPixelsPerSecond;
                // ScrollLeft negates the offset so the bands travel toward pixel 1 (leftmost); ScrollRight away from it.
                if (look.Mode == PixelEffectMode.ScrollLeft) offset = -offset;
                // A minimum of 1 keeps the division in BandColor from being by zero.
                int width = Math.Max(1, look.ColorWidth);
                for (int i = 0; i < count; i++)
                    WritePixel(buf, i, bpp, BandColor(i - offset, width, colors));
                break;
            }

            case PixelEffectMode.SplitToCenter:
            case PixelEffectMode.SplitFromCenter:
            {
                double offset = elapsedSeconds * (look.Speed / 100.0) * MaxScrollPixelsPerSecond;
                // Each pixel maps to its distance from the centre point; bands animate along that
                // distance axis. SplitToCenter reverses the offset direction so the wave flows INWARD;
                // SplitFromCenter flows OUTWARD.
                if (look.Mode == PixelEffectMode.SplitToCenter) offset = -offset;
                int width = Math.Max(1, look.ColorWidth);
                // For 10 pixels the centre is 4.5, so pixels 4 and 5 both sit at distance 0.5 and
                // the two halves mirror each other.
                double center = (count - 1) / 2.0;
                for (int i = 0; i < count; i++)
                {
                    double distFromCenter = Math.Abs(i - center);
                    WritePixel(buf, i, bpp, BandColor(distFromCenter - offset, width, colors));
                }
                break;
            }

            case PixelEffectMode.Sparkle:
            {
                // Background — every pixel gets Colors[0] unless a sparkle pixel wins below.
                // Sparkles use Colors[1] (or white when only one colour is configured).
                var bg = colors[0];
                var spark = colors.Count > 1 ? colors[1] : ((byte)255, (byte)255, (byte)255);
                for (int i = 0; i < count; i++) WritePixel(buf, i, bpp, bg);

                // Clamping to count guarantees the loop below ends, since the set can hold at most
                // count distinct indices.
                int sparkles = Math.Clamp(look.SparkleCount, 0, count);
                // Use an integer bucket of elapsed time × speed to derive a deterministic-but-fresh
                // seed per re-roll so the sparkle pattern changes visibly. Same elapsedSeconds + same
                // Speed = same pattern.
                int tick = (int)(elapsedSeconds * (look.Speed / 100.0) * MaxSparkleReRollsPerSecond);
                // Mixing in count makes strands of different lengths sparkle differently at the
                // same tick.
                var rng = new Random(tick * 397 + count);
                var picked = new HashSet<int>();
                while (picked.Count < sparkles) picked.Add(rng.Next(count));
                foreach (var i in picked) WritePixel(buf, i, bpp, spark);
                break;
            }

            case PixelEffectMode.Pulse:
            {
                // All pixels at Colors[0], brightness modulated by a triangle wave whose frequency
                // scales with Speed.
                for (int i = 0; i < count; i++) WritePixel(buf, i, bpp, colors[0]);
                double cyclesPerSec = MaxPulseCyclesPerSecond * (look.Speed / 100.0);
                // At Speed 0 the phase stays 0, so brightness is 0 and the strand renders black.
                // At Speed 50 and 0.25 s, the phase is 0.25 and brightness is 0.5.
                double phase = cyclesPerSec > 0.0
                    ? (elapsedSeconds * cyclesPerSec) % 1.0
                    : 0.0;
                // Triangle: 0 → 1 → 0 over phase ∈ [0, 1). Floor of 0.0 means brightness can hit
                // black at the trough; topping 1.0 keeps it at the configured colour at the peak.
                double brightness = phase < 0.5 ? phase * 2.0 : (1.0 - phase) * 2.0;
                ApplyBrightness(buf, brightness);
                break;
            }
        }

        // Per-strand pixel order: strips mounted the other way round read right-to-left along the
        // visual row. Reversing here at the source means the output sees pixel 1 as leftmost.
        if (strand.PixelOrder == PixelOrder.RightToLeft) ReversePixels(buf, count, bpp);

        return buf;
    }

    /// <summary>Scale every channel in the buffer by the same factor. Used for fade-in/fade-out
    /// driving — the ramp drives <c>brightness</c> from 0 to 1 over the configured duration so
    /// the strand's "real" colors emerge as the fade completes. Bounded by RGB*brightness on rounding.</summary>
    public static void ApplyBrightness(byte[] buf, double brightness)
    {
        brightness = Math.Clamp(brightness, 0.0, 1.0);
        // A brightness of 1 or more leaves the buffer untouched.
        if (brightness >= 1.0) return;
        // Math.Round rounds halves to even: 255 × 0.3 = 76.5 becomes 76.
        for (int i = 0; i < buf.Length; i++) buf[i] = (byte)Math.Round(buf[i] * brightness);
    }

    // ---- internals ----

    /// <summary>Pick which configured color a logical position falls in, treating the colors
    /// list as a band-by-band rotation across the strand.</summary>
    private static (byte R, byte G, byte B) BandColor(double position, int width, List<(byte, byte, byte)> colors)
    {
        // Floor rather than truncation, so position −0.5 lands in band −1. Band 0 therefore stays
        // exactly width pixels wide.
        int bandIndex = (int)Math.Floor(position / width);
        // The double modulo maps negative bands into range: with 3 colours, band −1 gives (−1 + 3)
        // % 3 = 2.
        int colorIndex = ((bandIndex % colors.Count) + colors.Count) % colors.Count;
        return colors[colorIndex];
    }

    private static void WritePixel(byte[] buf, int pixelIndex, int bpp, (byte R, byte G, byte B) color)
    {
        int o = pixelIndex * bpp;
        buf[o] = color.R;
        buf[o + 1] = color.G;
        buf[o + 2] = color.B;
        if (bpp == 4) buf[o + 3] = 0;  // white channel — RGB-only colours keep W off; the renderer doesn't yet emit RGBW.
    }

    /// <summary>Reverse a packed pixel buffer in place by pixels, treating <paramref name="bpp"/>
    /// channels per pixel as the swap atom. Used by per-strand <see cref="PixelOrder.RightToLeft"/>
    /// to flip strips mounted the other way along the visual row.</summary>
    private static void ReversePixels(byte[] buf, int count, int bpp)
    {
        // Only the first half is swapped. The middle pixel of an odd count stays in place.
        for (int i = 0; i < count / 2; i++)
        {
            int a = i * bpp, b = (count - 1 - i) * bpp;
            for (int c = 0; c < bpp; c++)
                (buf[a + c], buf[b + c]) = (buf[b + c], buf[a + c]);
        }
    }

    /// <summary>
    /// Unparseable entries are dropped, so colors[1] is the second valid entry and not necessarily
    /// the second string.
    /// </summary>
    private static List<(byte R, byte G, byte B)> ParseColors(List<string> hexColors)
    {
        var result = new List<(byte, byte, byte)>();
        foreach (var hex in hexColors)
            if (TryParseHex(hex, out var c)) result.Add(c);
        return result;
    }

    private static bool TryParseHex(string hex, out (byte R, byte G, byte B) color)
    {
        color = (0, 0, 0);
        if (string.IsNullOrWhiteSpace(hex)) return false;
        // TrimStart removes every leading '#'. Exactly six hex digits are required, so 3-digit and
        // 8-digit forms are rejected.
        var stripped = hex.Trim().TrimStart('#');
        if (stripped.Length != 6) return false;
        if (!byte.TryParse(stripped[..2], System.Globalization.NumberStyles.HexNumber, null, out var r)) return false;
        if (!byte.TryParse(stripped.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out var g)) return false;
        if (!byte.TryParse(stripped.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out var b)) return false;
        color = (r, g, b);
        return true;
    }
}
