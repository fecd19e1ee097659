/*
 * Adds, subtracts or weighted-averages whole numeric gray frames sample by sample, writing a new
 * frame with the same layout. Both public methods first call Validate, which rejects non-gray
 * formats and any buffer whose length differs from the layout computed by the injected calculator.
 * They then walk only plane 0 row by row using its row stride, so output bytes outside the sample
 * positions stay zero. Each sample is decoded to long by NumericPixelCodec, combined, and encoded
 * back under an overflow policy.
 */
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;
using PrismLoupe.Processing.Numeric;
namespace PrismLoupe.Processing.Arithmetic;
/// <summary>Numeric image arithmetic with explicit saturation.</summary>
public sealed class ImageMathProcessor
{
    /// <summary>
    /// Supplies the frame layout, with plane offsets, strides and total size, from which every
    /// offset here is computed.
    /// </summary>
    private readonly IFrameLayoutCalculator _calculator;
    /// <summary>Creates an image math processor.</summary>
    public ImageMathProcessor(IFrameLayoutCalculator calculator) => _calculator = calculator;
    /// <summary>Adds or subtracts two compatible frames.</summary>
    public byte[] Arithmetic(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second, ImageSpec spec, ImageArithmeticKind kind, OverflowPolicy policy = OverflowPolicy.Saturate)
    {
        // The first frame fixes the layout, and the second must have exactly the same byte length.
        // With the shared spec, this means both frames use identical offsets.
        var layout = Validate(spec, first.Length); if (second.Length != layout.FrameSizeBytes) throw new ArgumentException("Input frames are incompatible.");
        var output = new byte[(int)layout.FrameSizeBytes]; var plane = layout.Planes[0]; int sampleBytes = spec.StorageBitDepth / 8;
        for (int y = 0; y < spec.Height; y++) for (int x = 0; x < spec.Width; x++)
        {
            // The offset is built in long and cast with checked, so a layout whose addresses pass
            // int.MaxValue throws OverflowException instead of wrapping.
            int offset = checked((int)(plane.OffsetBytes + y * (long)plane.RowStrideBytes + x * sampleBytes));
            long a = NumericPixelCodec.Decode(first.Slice(offset), spec), b = NumericPixelCodec.Decode(second.Slice(offset), spec);
            // Any kind other than Add subtracts. The result is formed in long, and out-of-range
            // values such as 300 for an 8-bit format are left to Encode and the policy to resolve.
            NumericPixelCodec.Encode(kind == ImageArithmeticKind.Add ? checked(a + b) : checked(a - b), output.AsSpan(offset), spec, policy);
        }
        return output;
    }
    /// <summary>Averages 1 to 16 same-shape frames.</summary>
    public byte[] Mean(IReadOnlyList<ReadOnlyMemory<byte>> frames, ImageSpec spec, IReadOnlyList<double>? weights = null, IntegerRoundingMode rounding = IntegerRoundingMode.ToNearest)
    {
        // The count is checked before frames[0] is touched, so an empty list throws the range
        // error rather than an index error.
        ArgumentNullException.ThrowIfNull(frames); if (frames.Count is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(frames), "Mean requires 1 to 16 frames.");
        var layout = Validate(spec, frames[0].Length); if (frames.Any(f => f.Length != layout.FrameSizeBytes)) throw new ArgumentException("All frames must use the same layout.");
        // Without weights every frame gets 1.0, giving a plain mean. Supplied weights must match
        // the frames one to one, and a zero sum is rejected because the sum is the divisor below.
        var w = weights?.ToArray() ?? Enumerable.Repeat(1.0, frames.Count).ToArray(); if (w.Length != frames.Count || w.Any(x => !double.IsFinite(x) || x < 0) || w.Sum() <= 0) throw new ArgumentException("Weights must be finite, non-negative, and have a positive sum.");
        var output = new byte[(int)layout.FrameSizeBytes]; var plane = layout.Planes[0]; int sampleBytes = spec.StorageBitDepth / 8; double sum = w.Sum();
        for (int y = 0; y < spec.Height; y++) for (int x = 0; x < spec.Width; x++)
        {
            int offset = checked((int)(plane.OffsetBytes + y * (long)plane.RowStrideBytes + x * sampleBytes)); double acc = 0;
            for (int i = 0; i < frames.Count; i++) acc += NumericPixelCodec.Decode(frames[i].Span.Slice(offset), spec) * w[i];
            // Example: samples 3 and 4 with equal weights average 3.5, which gives 4 under Round
            // and Ceiling and 3 under Floor and Truncate. For -3.5, Round gives -4, Floor gives
            // -4, and Truncate and Ceiling give -3.
            double average = acc / sum; long value = rounding switch { IntegerRoundingMode.ToNearest => (long)Math.Round(average, MidpointRounding.AwayFromZero), IntegerRoundingMode.Floor => (long)Math.Floor(average), IntegerRoundingMode.Truncate => (long)Math.Truncate(average), IntegerRoundingMode.Ceiling => (long)Math.Ceiling(average), _ => throw new ArgumentOutOfRangeException(nameof(rounding)) };
            // Unlike Arithmetic, Mean accepts no policy; the rounded value is always encoded with
            // Saturate.
            NumericPixelCodec.Encode(value, output.AsSpan(offset), spec, OverflowPolicy.Saturate);
        }
        return output;
    }
    /// <summary>
    /// Relies on the gray formats forming a contiguous run in PixelFormatId from GrayU8 to GrayS32.
    /// The int.MaxValue check lets callers cast FrameSizeBytes to int for the output array.
    /// </summary>
    private FrameLayout Validate(ImageSpec spec, int length) { if (spec.PixelFormat is < PixelFormatId.GrayU8 or > PixelFormatId.GrayS32) throw new ArgumentException("Numeric gray format required."); var layout = _calculator.Calculate(spec); if (layout.FrameSizeBytes > int.MaxValue || length != layout.FrameSizeBytes) throw new ArgumentException("Frame length does not match the specification."); return layout; }
}
