/*
 * Turns a raw frame described by an ImageSpec into a tightly packed BGRA32 preview with statistics
 * and histograms. Render checks the frame length against the calculated layout and sends numeric
 * gray formats to RenderNumericGray, which scales samples to bytes, builds a Gray histogram and,
 * for Bayer specs, demosaics in place. Every other format goes through RenderColorPixels, using
 * either YuvConverter or per-pixel RGB reads. Render then computes R, G, B and luma histograms
 * from the rendered bytes. The public static RenderColorPixels exposes the colour path alone with
 * BT.709 full-range settings.
 */
using PrismLoupe.Core.Analysis;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Processing.Color;
using PrismLoupe.Processing.Numeric;
namespace PrismLoupe.Processing.Analysis;
/// <summary>Renders validated source frames into BGRA32 previews.</summary>
public sealed class PreviewRenderer : IPreviewRenderer
{
    private readonly IFrameLayoutCalculator _calculator;
    /// <summary>Creates a preview renderer.</summary>
    public PreviewRenderer(IFrameLayoutCalculator calculator) => _calculator = calculator;

    /// <summary>Maps low to black, high to white; alpha is always opaque; deterministic statistics and histograms are computed.</summary>
    public PreviewFrame Render(ReadOnlySpan<byte> frame, ImageSpec spec, ColorMatrix matrix = ColorMatrix.Bt709, ColorRange range = ColorRange.Full)
    {
        // The sample count and output size are computed with checked, so a Width * Height * 4
        // beyond int.MaxValue throws instead of wrapping.
        var layout = _calculator.Calculate(spec); if (frame.Length != layout.FrameSizeBytes) throw new ArgumentException("Frame length does not match specification."); int samples = checked(spec.Width * spec.Height); var output = new byte[checked(samples * 4)];
        if (IsNumericGray(spec.PixelFormat)) return RenderNumericGray(frame, spec, layout, output);
        RenderColorPixels(frame, spec, layout, output, matrix, range, CancellationToken.None);
        var rh = new long[256]; var gh = new long[256]; var bh = new long[256]; var yh = new long[256]; double min = 255, max = 0, sum = 0;
        // Luma weights the rendered bytes by 0.2126, 0.7152 and 0.0722 whatever matrix was passed,
        // and its bin rounds half up. For example, r = 255 with g = b = 0 gives 54.213, counted in
        // bin 54. min starts at 255 and max at 0, so the first pixel replaces both.
        for (int i = 0; i < output.Length; i += 4) { byte b = output[i], g = output[i + 1], r = output[i + 2]; rh[r]++; gh[g]++; bh[b]++; double luma = (2126 * r + 7152 * g + 722 * b) / 10000.0; yh[(int)(luma + 0.5)]++; min = Math.Min(min, luma); max = Math.Max(max, luma); sum += luma; }
        var histograms = new Dictionary<string, long[]> { ["Luma"] = yh, ["R"] = rh, ["G"] = gh, ["B"] = bh };
        // For YUV, a Y histogram is also read straight from plane 0 at one byte per pixel,
        // counting stored luma samples before any matrix or range conversion.
        if (IsYuv(spec.PixelFormat)) { var luma = new long[256]; var p = layout.Planes[0]; for (int y = 0; y < spec.Height; y++) for (int x = 0; x < spec.Width; x++) luma[frame[checked((int)(p.OffsetBytes + y * (long)p.RowStrideBytes + x))]]++; histograms["Y"] = luma; }
        return new PreviewFrame(spec.Width, spec.Height, output, new FrameStatistics(min, max, sum / samples, samples), histograms);
    }
    private PreviewFrame RenderNumericGray(ReadOnlySpan<byte> frame, ImageSpec spec, FrameLayout layout, byte[] output)
    {
        var plane = layout.Planes[0]; int bytes = spec.StorageBitDepth / 8; var histogram = new long[256];
        // min and max are the format's full numeric range, not the frame's extremes; low and high
        // track the frame's own extremes for the statistics.
        var (min, max) = NumericPixelCodec.Range(spec); double low = double.MaxValue, high = double.MinValue, sum = 0; int samples = 0;
        for (int y = 0; y < spec.Height; y++) for (int x = 0; x < spec.Width; x++)
        {
            int offset = checked((int)(plane.OffsetBytes + y * (long)plane.RowStrideBytes + x * bytes));
            // GrayU8 skips the codec and reads the byte directly.
            long value = spec.PixelFormat == PixelFormatId.GrayU8 ? frame[offset] : NumericPixelCodec.Decode(frame.Slice(offset), spec);
            // One-byte formats only subtract min, so a range starting at -128 maps -128 to 0.
            // Wider formats go through NumericPixelCodec.Scale from the format range onto 0..255.
            // The output index comes from a running counter, so the output stays packed even when
            // source rows have padding.
            byte byteValue = bytes == 1 ? (byte)(value - min) : (byte)NumericPixelCodec.Scale(value, min, max, 0, 255); int i = samples++ * 4;
            output[i] = byteValue; output[i + 1] = byteValue; output[i + 2] = byteValue; output[i + 3] = 255;
            // Bins split the format range into 256 equal parts. For a 0..4095 range, 4095 * 256 /
            // 4096 = 255 and 16 * 256 / 4096 = 1.
            histogram[(int)((value - min) * 256 / (max - min + 1))]++; low = Math.Min(low, value); high = Math.Max(high, value); sum += value;
        }
        // Demosaicing reads the gray bytes just written, so it must run after the loop.
        if (spec.Bayer != BayerPattern.None) ApplyBayerColor(output, spec);
        return new PreviewFrame(spec.Width, spec.Height, output, new FrameStatistics(low, high, sum / samples, samples), new Dictionary<string, long[]> { ["Gray"] = histogram });
    }
    private static void ApplyBayerColor(byte[] pixels, ImageSpec spec)
    {
        // Each pixel's raw sample is parked in its alpha byte, because the B, G and R bytes are
        // overwritten while neighbours still need their raw values.
        for (int i = 0; i < pixels.Length; i += 4) pixels[i + 3] = pixels[i];
        // mode is later XORed with each pixel's position in its 2x2 tile to give a site number;
        // for RGGB, pixel (0,0) is site 0.
        int mode = spec.Bayer switch { BayerPattern.RGGB => 0, BayerPattern.BGGR => 3, BayerPattern.GRBG => 1, BayerPattern.GBRG => 2, _ => throw new ArgumentOutOfRangeException(nameof(spec)) }, stride = spec.Width * 4;
        for (int y = 0; y < spec.Height; y++)
        {
            // On the top and bottom rows the missing neighbour is replaced by the one on the
            // opposite side, and left and right are handled the same way below. Border pixels
            // therefore average a mirrored pair.
            int up = y == 0 ? stride : -stride, down = y == spec.Height - 1 ? -stride : stride;
            for (int x = 0; x < spec.Width; x++)
            {
                int center = y * stride + x * 4, left = center + 3 + (x == 0 ? 4 : -4), right = center + 3 + (x == spec.Width - 1 ? -4 : 4);
                // site is ((y & 1) * 2 + (x & 1)) XOR mode. horizontal and vertical are sums of
                // the raw samples of the two side neighbours and the two neighbours above and
                // below.
                int site = ((y & 1) * 2 + (x & 1)) ^ mode; int horizontal = pixels[left] + pixels[right], vertical = pixels[center + 3 + up] + pixels[center + 3 + down];
                // Sites 0 and 3 take green from the four orthogonal neighbours and write the
                // diagonal average into B for site 0 or R for site 3, keeping their raw value in
                // the remaining channel. Adding 2 rounds half up, e.g. 10 + 11 + 11 + 11 + 2 = 45,
                // and 45 / 4 = 11. Sites 1 and 2 keep raw green and take R and B from the
                // horizontal and vertical pair averages, swapped between the two sites.
                if (site is 0 or 3) { pixels[center + 1] = (byte)((horizontal + vertical + 2) / 4); pixels[center + (site == 0 ? 0 : 2)] = (byte)((pixels[left + up] + pixels[right + up] + pixels[left + down] + pixels[right + down] + 2) / 4); }
                else { pixels[center + 2] = (byte)(((site == 1 ? horizontal : vertical) + 1) / 2); pixels[center] = (byte)(((site == 1 ? vertical : horizontal) + 1) / 2); }
            }
        }
        // The alpha byte was only scratch space, so it is reset to opaque here.
        for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255;
    }
    /// <summary>Renders a validated color frame to BGRA32 pixels.</summary>
    public static byte[] RenderColorPixels(ReadOnlySpan<byte> frame, ImageSpec spec, FrameLayout layout, CancellationToken token)
    {
        if (frame.Length != layout.FrameSizeBytes) throw new ArgumentException("Invalid frame length.");

        // The array is not zeroed; the RGB path below writes all Width * Height * 4 bytes.
        var output = GC.AllocateUninitializedArray<byte>(checked(spec.Width * spec.Height * 4), pinned: false);
        RenderColorPixels(frame, spec, layout, output, ColorMatrix.Bt709, ColorRange.Full, token);
        return output;
    }

    private static void RenderColorPixels(ReadOnlySpan<byte> frame, ImageSpec spec, FrameLayout layout, Span<byte> destination, ColorMatrix matrix, ColorRange range, CancellationToken token)
    {
        // YUV formats go whole to YuvConverter with the requested matrix and range; the RGB path
        // ignores both.
        if (IsYuv(spec.PixelFormat)) { YuvConverter.RenderPixels(frame, spec, layout, destination, matrix, range, token, YuvView.Color); return; }
        int target = 0;
        for (int row = 0; row < spec.Height; row++)
        {
            token.ThrowIfCancellationRequested();
            // Source rows are located at row * RowStrideBytes while target advances by Width * 4,
            // so padded source rows produce a packed destination.
            int source = row * layout.Planes[0].RowStrideBytes;
            // Bgra32 already matches the output byte order, so each row is copied without per-pixel
            // reads.
            if (spec.PixelFormat == PixelFormatId.Bgra32) { frame.Slice(source, spec.Width * 4).CopyTo(destination.Slice(target)); target += spec.Width * 4; continue; }
            for (int x = 0; x < spec.Width; x++) { var (r, g, b, a) = ReadColor(frame, spec.PixelFormat, layout, x, row); destination[target++] = b; destination[target++] = g; destination[target++] = r; destination[target++] = a; }
        }
    }
    private static (byte R, byte G, byte B, byte A) ReadColor(ReadOnlySpan<byte> frame, PixelFormatId format, FrameLayout layout, int x, int y)
    {
        // Three-byte packed formats get opaque alpha, while the four-byte formats below keep the
        // source's alpha byte.
        if (format is PixelFormatId.Rgb24 or PixelFormatId.Bgr24) { int p = PlanePixel(layout.Planes[0], x, y, 3); return format == PixelFormatId.Bgr24 ? (frame[p + 2], frame[p + 1], frame[p], (byte)255) : (frame[p], frame[p + 1], frame[p + 2], (byte)255); }
        // Planar formats take one byte from each of the first three planes; Bgr24Planar swaps the
        // first and third.
        if (format is PixelFormatId.Rgb24Planar or PixelFormatId.Bgr24Planar) { byte first = SamplePlane(frame, layout.Planes[0], x, y), second = SamplePlane(frame, layout.Planes[1], x, y), third = SamplePlane(frame, layout.Planes[2], x, y); return format == PixelFormatId.Bgr24Planar ? (third, second, first, (byte)255) : (first, second, third, (byte)255); }
        int s = PlanePixel(layout.Planes[0], x, y, 4);
        return format switch
        {
            PixelFormatId.Argb32 => (frame[s + 1], frame[s + 2], frame[s + 3], frame[s]),
            PixelFormatId.Rgba32 => (frame[s], frame[s + 1], frame[s + 2], frame[s + 3]),
            PixelFormatId.Bgra32 => (frame[s + 2], frame[s + 1], frame[s], frame[s + 3]),
            PixelFormatId.Abgr32 => (frame[s + 3], frame[s + 2], frame[s + 1], frame[s]),
            _ => throw new ArgumentException("RGB format required.")
        };
    }
    /// <summary>
    /// The offset is computed in long and cast with checked, so an offset beyond int.MaxValue
    /// throws OverflowException.
    /// </summary>
    private static int PlanePixel(PlaneLayout plane, int x, int y, int bytes) => checked((int)(plane.OffsetBytes + y * (long)plane.RowStrideBytes + x * bytes));
    private static byte SamplePlane(ReadOnlySpan<byte> frame, PlaneLayout plane, int x, int y) => frame[PlanePixel(plane, x, y, 1)];
    /// <summary>
    /// Both this test and IsYuv rely on each format family forming a contiguous run in
    /// PixelFormatId.
    /// </summary>
    private static bool IsNumericGray(PixelFormatId format) => format >= PixelFormatId.GrayU8 && format <= PixelFormatId.GrayS32;
    private static bool IsYuv(PixelFormatId format) => format >= PixelFormatId.Nv12 && format <= PixelFormatId.Yvu444P;
}
