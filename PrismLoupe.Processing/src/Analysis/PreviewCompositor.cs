/*
 * Combines two previews of equal size into a new BGRA32 buffer: a fixed-weight blend, a
 * gain-amplified absolute difference, a hard split, or a split whose second part is blended. Each
 * method first calls Validate, which rejects previews that differ in width, height or buffer
 * length. Split positions come from the divider fraction via Math.Ceiling, and rows are addressed
 * as Width * 4 bytes.
 */
using PrismLoupe.Core.Analysis;
namespace PrismLoupe.Processing.Analysis;
/// <summary>Byte-exact preview composition for compatible frames.</summary>
public static class PreviewCompositor
{
    /// <summary>Blends two frames with an exact hundredths path and a round-half-away general path.</summary>
    public static byte[] AlphaBlend(PreviewFrame first, PreviewFrame second, double alpha)
    {
        Validate(first, second); if (alpha is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(alpha));
        // Every byte is blended, alpha included, so the result's alpha mixes both inputs.
        var output = new byte[first.Bgra32.Length];
        // When alpha is a whole number of hundredths within 1e-9, an integer formula rounding half
        // up is used instead of double arithmetic. For example, 10 and 11 at alpha 0.5 give (10*50
        // + 11*50 + 50) / 100 = 11. Any other alpha is blended in double and rounded half away
        // from zero.
        int centi = (int)Math.Round(alpha * 100);
        if (Math.Abs(alpha * 100 - centi) < 1e-9)
            for (int i = 0; i < output.Length; i++) output[i] = (byte)((first.Bgra32[i] * (100 - centi) + second.Bgra32[i] * centi + 50) / 100);
        else for (int i = 0; i < output.Length; i++) output[i] = (byte)Math.Round(first.Bgra32[i] * (1 - alpha) + second.Bgra32[i] * alpha, MidpointRounding.AwayFromZero);
        return output;
    }
    /// <summary>Creates an opaque absolute amplified difference image.</summary>
    public static byte[] Difference(PreviewFrame first, PreviewFrame second, int gain = 1)
    {
        Validate(first, second); if (gain is < 1 or > 64) throw new ArgumentOutOfRangeException(nameof(gain));
        var output = new byte[first.Bgra32.Length];
        // Only B, G and R are differenced; alpha is forced to 255. For example, 200 against 190
        // gives 80 with gain 8, and with gain 30 gives 300, which is clamped to 255.
        for (int i = 0; i < output.Length; i += 4) { for (int channel = i; channel < i + 3; channel++) output[channel] = (byte)Math.Min(255, gain * Math.Abs(first.Bgra32[channel] - second.Bgra32[channel])); output[i + 3] = 255; }
        return output;
    }
    /// <summary>Creates an exact vertical or horizontal split preview.</summary>
    public static byte[] Swipe(PreviewFrame first, PreviewFrame second, double divider, bool vertical)
    {
        Validate(first, second); if (divider is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(divider));
        // boundary counts columns when vertical is true and rows otherwise. For example, width 10
        // with divider 0.25 gives ceil(2.5) = 3 columns from the first preview and 7 from the
        // second. A divider of 0 takes everything from the second preview and 1 takes everything
        // from the first.
        int boundary = (int)Math.Ceiling((vertical ? first.Width : first.Height) * divider), stride = first.Width * 4; var output = new byte[first.Bgra32.Length];
        for (int y = 0; y < first.Height; y++)
        {
            // In horizontal mode a whole row comes from the first preview while y < boundary, and
            // none of it afterwards.
            int row = y * stride, firstBytes = vertical ? boundary * 4 : (y < boundary ? stride : 0);
            first.Bgra32.AsSpan(row, firstBytes).CopyTo(output.AsSpan(row)); second.Bgra32.AsSpan(row + firstBytes, stride - firstBytes).CopyTo(output.AsSpan(row + firstBytes));
        }
        return output;
    }
    /// <summary>Combines exact alpha blending with a split boundary.</summary>
    public static byte[] AlphaSwipe(PreviewFrame first, PreviewFrame second, double alpha, double divider, bool vertical)
    {
        Validate(first, second); if (alpha is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(alpha)); if (divider is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(divider));
        var output = new byte[first.Bgra32.Length]; int boundary = (int)Math.Ceiling((vertical ? first.Width : first.Height) * divider), stride = first.Width * 4;
        // The first part is copied unchanged. Only the remainder is blended, always through the
        // double path with half-away-from-zero rounding, not AlphaBlend's hundredths path.
        for (int y = 0; y < first.Height; y++) { int start = y * stride, firstBytes = vertical ? boundary * 4 : (y < boundary ? stride : 0); first.Bgra32.AsSpan(start, firstBytes).CopyTo(output.AsSpan(start)); for (int i = start + firstBytes; i < start + stride; i++) output[i] = (byte)Math.Round(first.Bgra32[i] * (1 - alpha) + second.Bgra32[i] * alpha, MidpointRounding.AwayFromZero); }
        return output;
    }
    private static void Validate(PreviewFrame a, PreviewFrame b) { if (a.Width != b.Width || a.Height != b.Height || a.Bgra32.Length != b.Bgra32.Length) throw new ArgumentException("Preview dimensions must match."); }
}
