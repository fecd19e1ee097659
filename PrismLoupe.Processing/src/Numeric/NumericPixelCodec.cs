/*
 * Converts single-channel samples between raw bytes and signed 64-bit values. The spec sets the
 * storage width (8, 16 or 32 bits), the byte order and the alignment, and values are masked to the
 * effective width and sign-extended for signed formats. Range gives the bounds for a spec, and
 * ResolveOverflow clamps, rejects or wraps values outside them; Encode, Convert and Shift all pass
 * out-of-range results through these. Scale maps a value from a low–high window onto a target
 * range, FrameRange scans a frame to find such a window, and SwapEndian reverses byte order across
 * whole buffers.
 */
using System.Buffers.Binary;
using PrismLoupe.Core.Imaging;

namespace PrismLoupe.Processing.Numeric;

public static class NumericPixelCodec
{
    /// <summary>
    /// Reads one storage-width word, shifts out the padding of an MSB-aligned sample, keeps the low
    /// EffectiveBitDepth bits, and sign-extends signed formats. Example: 16-bit storage with 12
    /// effective bits, MSB-aligned, raw 0xFFF0 becomes 0xFFF after the shift by 4, and since bit 11
    /// is set a signed result is -1.
    /// </summary>
    public static long Decode(ReadOnlySpan<byte> source, ImageSpec spec)
    {
        EnsureNumeric(spec);
        var raw = spec.StorageBitDepth switch
        {
            8 => (ulong)source[0],
            16 => spec.ByteOrder == ByteOrder.LittleEndian
                ? BinaryPrimitives.ReadUInt16LittleEndian(source)
                : BinaryPrimitives.ReadUInt16BigEndian(source),
            32 => spec.ByteOrder == ByteOrder.LittleEndian
                ? BinaryPrimitives.ReadUInt32LittleEndian(source)
                : BinaryPrimitives.ReadUInt32BigEndian(source),
            _ => throw new ArgumentOutOfRangeException(nameof(spec))
        };
        if (spec.BitAlignment == BitAlignment.MsbAligned)
            raw >>= spec.StorageBitDepth - spec.EffectiveBitDepth;
        var mask = (1UL << spec.EffectiveBitDepth) - 1UL;
        raw &= mask;
        if (!IsSigned(spec)) return checked((long)raw);
        var sign = 1UL << (spec.EffectiveBitDepth - 1);
        return (raw & sign) != 0 ? checked((long)raw) | ~(long)mask : checked((long)raw);
    }

    /// <summary>
    /// Mirrors Decode: the value is first brought into range by the policy, then masked so a
    /// negative value keeps only its two's-complement low bits, shifted up for MSB alignment and
    /// written at storage width. Example: -1 at 12 effective bits in 16-bit MSB storage becomes
    /// 0xFFF, then 0xFFF0.
    /// </summary>
    public static void Encode(
        long value,
        Span<byte> destination,
        ImageSpec spec,
        OverflowPolicy overflowPolicy)
    {
        EnsureNumeric(spec);
        var (minimum, maximum) = Range(spec);
        var clamped = ResolveOverflow(value, minimum, maximum, spec.EffectiveBitDepth, IsSigned(spec), overflowPolicy);
        var mask = (1UL << spec.EffectiveBitDepth) - 1UL;
        var raw = (ulong)clamped & mask;
        if (spec.BitAlignment == BitAlignment.MsbAligned)
            raw <<= spec.StorageBitDepth - spec.EffectiveBitDepth;
        // The destination must hold StorageBitDepth/8 bytes, or indexing or BinaryPrimitives
        // throws.
        switch (spec.StorageBitDepth)
        {
            case 8:
                destination[0] = (byte)raw;
                break;
            case 16:
                if (spec.ByteOrder == ByteOrder.LittleEndian)
                    BinaryPrimitives.WriteUInt16LittleEndian(destination, (ushort)raw);
                else
                    BinaryPrimitives.WriteUInt16BigEndian(destination, (ushort)raw);
                break;
            case 32:
                if (spec.ByteOrder == ByteOrder.LittleEndian)
                    BinaryPrimitives.WriteUInt32LittleEndian(destination, (uint)raw);
                else
                    BinaryPrimitives.WriteUInt32BigEndian(destination, (uint)raw);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(spec));
        }
    }

    /// <summary>
    /// ReinterpretBits returns the value unchanged once the widths match. ScaleFullRange maps the
    /// source range proportionally onto the destination range. Any other mode keeps the number and
    /// only applies the policy against the destination range.
    /// </summary>
    public static long Convert(
        long value,
        ImageSpec source,
        ImageSpec destination,
        NumericConversionMode mode,
        OverflowPolicy policy)
    {
        EnsureNumeric(source);
        EnsureNumeric(destination);
        if (mode == NumericConversionMode.ReinterpretBits)
        {
            if (source.StorageBitDepth != destination.StorageBitDepth ||
                source.EffectiveBitDepth != destination.EffectiveBitDepth)
            {
                throw new InvalidOperationException(
                    "ReinterpretBits requires identical storage and effective widths.");
            }
            return value;
        }
        if (mode == NumericConversionMode.ScaleFullRange)
        {
            var (sourceMinimum, sourceMaximum) = Range(source);
            var (targetMinimum, targetMaximum) = Range(destination);
            // Computed in decimal so the fraction is not truncated by integer division. Example:
            // unsigned 8-bit 128 into unsigned 16-bit gives 128/255 × 65535 = 32896.
            var fraction = ((decimal)value - sourceMinimum) / (sourceMaximum - sourceMinimum);
            var result = (long)Math.Round(
                targetMinimum + fraction * (targetMaximum - targetMinimum),
                MidpointRounding.AwayFromZero);
            return ResolveOverflow(
                result,
                targetMinimum,
                targetMaximum,
                destination.EffectiveBitDepth,
                IsSigned(destination),
                policy);
        }
        return ResolveOverflow(
            value,
            Range(destination).Minimum,
            Range(destination).Maximum,
            destination.EffectiveBitDepth,
            IsSigned(destination),
            policy);
    }

    /// <summary>
    /// Clamps value into [low, high] and maps it linearly onto [minimum, maximum], rounding half up
    /// via span/2. Because span is the divisor, high must exceed low. Example: 50 in 0–100 onto
    /// 0–255 gives (12750 + 50) / 100 = 128.
    /// </summary>
    public static long Scale(
        long value,
        long low,
        long high,
        long minimum,
        long maximum)
    {
        var span = (ulong)(high - low);
        var numerator = (ulong)(Math.Clamp(value, low, high) - low) * (ulong)(maximum - minimum);
        return minimum + (long)((numerator + span / 2) / span);
    }

    /// <summary>
    /// Finds each row's start from OffsetBytes and RowStrideBytes and tracks the smallest and
    /// largest sample. GrayU8 samples are read as single bytes, while other formats are
    /// decoded in steps of BytesPerSample. A constant frame returns the spec's full range when
    /// fallbackForConstant is set. With zero width or height the loops never run, so
    /// (long.MaxValue, long.MinValue) comes back.
    /// </summary>
    public static (long Low, long High) FrameRange(
        ReadOnlySpan<byte> frame,
        ImageSpec spec,
        PlaneLayout plane,
        bool fallbackForConstant = true)
    {
        var low = long.MaxValue;
        var high = long.MinValue;
        for (var row = 0; row < spec.Height; row++)
        {
            // checked makes a row offset beyond int range throw rather than wrap.
            var rowOffset = checked((int)(plane.OffsetBytes + row * (long)plane.RowStrideBytes));
            for (var column = 0; column < spec.Width; column++)
            {
                var value = spec.PixelFormat == PixelFormatId.GrayU8
                    ? frame[rowOffset + column]
                    : Decode(frame.Slice(rowOffset + column * plane.BytesPerSample), spec);
                low = Math.Min(low, value);
                high = Math.Max(high, value);
            }
        }
        return low == high && fallbackForConstant ? Range(spec) : (low, high);
    }

    /// <summary>
    /// Right shifts are arithmetic for signed formats and logical for unsigned ones. Left shifts
    /// are multiplied in decimal so the range check sees the true product. On overflow, Wrap first
    /// reduces the product modulo the range size. Example: unsigned 8-bit 200 &lt;&lt; 1 is 400,
    /// and 400 % 256 = 144.
    /// </summary>
    public static long Shift(
        long value,
        int count,
        bool left,
        ImageSpec destination,
        OverflowPolicy policy)
    {
        EnsureNumeric(destination);
        if (count < 0 || count >= destination.StorageBitDepth)
            throw new ArgumentOutOfRangeException(nameof(count));
        if (!left)
            return IsSigned(destination) ? value >> count : (long)((ulong)value >> count);
        var wide = (decimal)value * (1UL << count);
        var minimum = Range(destination).Minimum;
        var maximum = Range(destination).Maximum;
        if (wide >= minimum && wide <= maximum)
            return (long)wide;
        return policy switch
        {
            OverflowPolicy.Saturate => wide < minimum ? minimum : maximum,
            OverflowPolicy.Error => throw new OverflowException(
                "Shift result exceeds destination range."),
            OverflowPolicy.Wrap => ResolveOverflow(
                (long)(wide % (maximum - minimum + 1)),
                minimum,
                maximum,
                destination.EffectiveBitDepth,
                IsSigned(destination),
                OverflowPolicy.Wrap),
            _ => throw new ArgumentOutOfRangeException(nameof(policy))
        };
    }

    /// <summary>
    /// Reverses each element independently. Example: 01 02 03 04 with elementBytes 2 becomes 02 01
    /// 04 03.
    /// </summary>
    public static void SwapEndian(ReadOnlySpan<byte> source, Span<byte> destination, int elementBytes)
    {
        if ((elementBytes != 2 && elementBytes != 4) ||
            source.Length != destination.Length ||
            source.Length % elementBytes != 0)
        {
            throw new ArgumentException("Endian buffers must align to 2-byte or 4-byte elements.");
        }
        for (var offset = 0; offset < source.Length; offset += elementBytes)
        for (var index = 0; index < elementBytes; index++)
            destination[offset + index] = source[offset + elementBytes - 1 - index];
    }

    /// <summary>
    /// Two's-complement bounds for signed formats, and 0 to 2^n−1 otherwise. Example: 12 effective
    /// bits gives −2048..2047 or 0..4095.
    /// </summary>
    public static (long Minimum, long Maximum) Range(ImageSpec spec)
    {
        EnsureNumeric(spec);
        return IsSigned(spec)
            ? (-(1L << (spec.EffectiveBitDepth - 1)), (1L << (spec.EffectiveBitDepth - 1)) - 1)
            : (0, (1L << spec.EffectiveBitDepth) - 1);
    }

    /// <summary>
    /// Any policy other than Saturate or Error wraps: it keeps the low bits and sign-extends when
    /// signed. Example: 300 wrapped to unsigned 8 bits is 44, and 200 wrapped to signed 8 bits is
    /// -56.
    /// </summary>
    private static long ResolveOverflow(
        long value,
        long minimum,
        long maximum,
        int bits,
        bool signed,
        OverflowPolicy policy)
    {
        if (value >= minimum && value <= maximum) return value;
        if (policy == OverflowPolicy.Saturate) return Math.Clamp(value, minimum, maximum);
        if (policy == OverflowPolicy.Error)
            throw new OverflowException("Numeric value exceeds destination range.");
        var mask = (1UL << bits) - 1UL;
        var raw = (ulong)value & mask;
        if (!signed) return (long)raw;
        var sign = 1UL << (bits - 1);
        return (raw & sign) != 0 ? (long)raw | ~(long)mask : (long)raw;
    }

    /// <summary>
    /// Three formats count as signed, and every other numeric format is treated as unsigned.
    /// </summary>
    private static bool IsSigned(ImageSpec spec) =>
        spec.PixelFormat is PixelFormatId.GrayS8 or PixelFormatId.GrayS16
            or PixelFormatId.GrayS32;

    /// <summary>
    /// The range test relies on the declared order of PixelFormatId, from GrayU8 through
    /// GrayS32.
    /// </summary>
    private static void EnsureNumeric(ImageSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (spec.PixelFormat is
            < PixelFormatId.GrayU8 or
            > PixelFormatId.GrayS32)
        {
            throw new ArgumentException("A single-channel numeric format is required.", nameof(spec));
        }
    }
}
