/*
 * Converts one frame's bytes into another pixel format or layout, choosing the work by the
 * request's kind. Transform first runs some pre-steps: resampling returns at once, Bayer gray
 * sources bound for RGB or YUV are demosaiced to BGRA, and auto-stretch rewrites RGB sources into
 * stretched BGRA and rescales the first plane of YUV sources. The numeric paths build source and
 * destination layouts from the shared calculator, read only plane 0 of each, and check the frame
 * length and matching dimensions. Composite conversions go through a packed 8-bit Rgb24 spec made
 * by Rgb, and gray results are re-encoded through the numeric Convert with range normalization.
 */
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;
using PrismLoupe.Processing.Analysis;
using PrismLoupe.Processing.Color;
using PrismLoupe.Processing.FrameResampling;
using PrismLoupe.Processing.Numeric;
using System.Buffers.Binary;

namespace PrismLoupe.Processing.Pipeline;

/// <summary>Transforms image frames between pixel formats and layouts.</summary>
public sealed class FrameTransformer
{
    private readonly IFrameLayoutCalculator _calculator;
    private readonly RgbLayoutConverter _rgb;
    private readonly YuvConverter _yuv;
    private readonly YuvFrameBuilder _yuvFrame;

    /// <summary>Creates a frame transformer.</summary>
    public FrameTransformer(IFrameLayoutCalculator calculator)
    {
        _calculator = calculator;
        // Each helper gets the same calculator as this class, so every stage computes identical
        // layouts for a given spec.
        _rgb = new RgbLayoutConverter(calculator);
        _yuv = new YuvConverter(calculator);
        _yuvFrame = new YuvFrameBuilder(calculator);
    }

    /// <summary>Transforms one byte-exact frame.</summary>
    public byte[] Transform(ReadOnlySpan<byte> sourceFrame,
        FrameTransformRequest request,
        CancellationToken token = default)
    {
        var source = request.Source.ImageSpec;
        var destination = request.DestinationSpec;
        // Resampling skips everything below, including the Bayer handling and AutoStretch.
        if (request.Kind == FrameTransformKind.Resize)
            return FrameResampler.ResampleFrame(sourceFrame, request, _calculator, token);

        // Only GrayToRgb and GrayToYuv demosaic a Bayer source; every other kind treats Bayer data
        // as plain samples.
        if (source.Bayer != BayerPattern.None &&
            request.Kind is FrameTransformKind.GrayToRgb or FrameTransformKind.GrayToYuv)
        {
            // The preview is always rendered with BT.709 and limited range; the request's matrix
            // and range are used only for the stretch and the YUV encoding that follow.
            var rgb = new PreviewRenderer(_calculator).Render(sourceFrame, source,
                ColorMatrix.Bt709, ColorRange.Limited).Bgra32;
            // Rgb gives packed 8-bit settings. The format is then overridden to Bgra32 and Bayer
            // cleared, so the RGB converter reads the rendered buffer as plain 4-byte pixels.
            var rgbSpec = Rgb(source) with
            {
                PixelFormat = PixelFormatId.Bgra32,
                Bayer = BayerPattern.None
            };
            // The stretch must run while the buffer is still BGRA, because AutoStretch expects
            // 4-byte pixels with alpha at index 3.
            if (request.AutoStretch) AutoStretch(rgb, request.ColorMatrix);
            return request.Kind == FrameTransformKind.GrayToRgb
                ? _rgb.Convert(rgb, rgbSpec, destination)
                : RgbToYuv(rgb, rgbSpec, destination, request.ColorMatrix, request.ColorRange);
        }
        if (request.AutoStretch &&
            request.Kind is FrameTransformKind.RgbLayout or FrameTransformKind.RgbToYuv)
        {
            // RGB sources are first turned into BGRA32 so AutoStretch can walk 4-byte pixels. Both
            // source and sourceFrame are then replaced, so the switch below converts the stretched
            // BGRA buffer to the same destination.
            var rgb = Rgb(source) with { PixelFormat = PixelFormatId.Bgra32 };
            var converted = _rgb.Convert(sourceFrame, source, rgb);
            AutoStretch(converted, request.ColorMatrix);
            source = rgb;
            sourceFrame = converted;
        }
        if (request.AutoStretch &&
            request.Kind is FrameTransformKind.YuvLayout or FrameTransformKind.YuvToRgb)
        {
            // The input span is read-only, so the bytes are copied before being rewritten in
            // place.
            var sourceBuffer = sourceFrame.ToArray();
            var plane = _calculator.Calculate(source).Planes[0];
            // The range is measured by reading plane 0 as one-byte Gray8 samples with the source's
            // dimensions.
            var numeric = Rgb(source) with { PixelFormat = PixelFormatId.GrayU8 };
            var (minimum, maximum) = NumericPixelCodec.FrameRange(
                sourceBuffer, numeric, plane, false);
            var limitedRange = request.ColorRange == ColorRange.Limited;
            // A flat plane, where minimum equals maximum, is left unchanged.
            if (minimum < maximum)
            {
                for (var y = 0; y < source.Height; y++)
                {
                    for (var x = 0; x < source.Width; x++)
                    {
                        // Only the first Width bytes of each row of plane 0 are rewritten, indexed
                        // from offset zero by row stride. The target range is 16..235 for Limited
                        // and 0..255 otherwise.
                        var offset = y * plane.RowStrideBytes + x;
                        sourceBuffer[offset] = (byte)NumericPixelCodec.Scale(
                            sourceBuffer[offset],
                            minimum,
                            maximum,
                            limitedRange ? 16 : 0,
                            limitedRange ? 235 : 255);
                    }
                }
            }
            sourceFrame = sourceBuffer;
        }

        // By this point source and sourceFrame may already be the stretched buffers prepared
        // above. Any unlisted kind throws ArgumentOutOfRangeException.
        return request.Kind switch
        {
            FrameTransformKind.NumericConvert => Convert(sourceFrame, source, destination,
                request.NumericMode, request.OverflowPolicy, request.AutoStretch),
            FrameTransformKind.EndianSwap => SwapEndian(sourceFrame, source, destination),
            FrameTransformKind.Shift => Shift(sourceFrame, source, destination,
                request.ShiftCount, request.ShiftLeft, request.OverflowPolicy),
            FrameTransformKind.RgbLayout => _rgb.Convert(sourceFrame, source, destination),
            FrameTransformKind.YuvLayout => _yuv.ConvertLayout(sourceFrame, source, destination),
            FrameTransformKind.RgbToYuv => RgbToYuv(sourceFrame, source, destination,
                request.ColorMatrix, request.ColorRange),
            FrameTransformKind.YuvToRgb => YuvToRgb(sourceFrame, source, destination,
                request.ColorMatrix, request.ColorRange),
            FrameTransformKind.GrayToRgb => GrayToRgb(sourceFrame, source, destination,
                request.AutoStretch),
            FrameTransformKind.RgbToGray => RgbToGray(sourceFrame, source, destination,
                request.AutoStretch),
            FrameTransformKind.GrayToYuv => GrayToYuv(sourceFrame, source, destination,
                request.ColorMatrix, request.ColorRange, request.AutoStretch),
            FrameTransformKind.YuvToGray => YuvRangeConvert(sourceFrame, source, destination,
                request.ColorRange, request.AutoStretch),
            FrameTransformKind.UvFill => _yuvFrame.Fill(sourceFrame, source, destination,
                request.UValue, request.VValue),
            _ => throw new ArgumentOutOfRangeException(nameof(request))
        };
    }

    /// <summary>
    /// Stretches the luma of BGRA pixels in place, ignoring pixels whose alpha is zero. The first
    /// pass finds the luma range. The second adds the same delta, stretched luma minus current
    /// luma, to B, G and R, so differences between channels are kept while the brightness is moved.
    /// Alpha is never changed.
    /// </summary>
    private static void AutoStretch(Span<byte> pixels, ColorMatrix matrix)
    {
        // Starting at (255, 0) lets the first visible pixel set both bounds. If every pixel is
        // transparent the values stay crossed and the method returns early.
        var (minimum, maximum) = (255, 0);
        for (var offset = 0; offset < pixels.Length; offset += 4)
        {
            if (pixels[offset + 3] == 0) continue;
            // The slice starts at the pixel, so ComputeLuma reads B, G and R at indices 0, 1 and
            // 2.
            var value = ComputeLuma(pixels[offset..], matrix);
            minimum = Math.Min(minimum, value);
            maximum = Math.Max(maximum, value);
        }
        if (minimum >= maximum) return;
        for (var offset = 0; offset < pixels.Length; offset += 4)
        {
            if (pixels[offset + 3] == 0) continue;
            var value = ComputeLuma(pixels[offset..], matrix);
            // The delta is clamped per channel; for example, a channel of 250 with a delta of +20
            // becomes 255.
            var delta = (int)NumericPixelCodec.Scale(value, minimum, maximum, 0, 255) - value;
            for (var channel = 0; channel < 3; channel++)
                pixels[offset + channel] = (byte)Math.Clamp(pixels[offset + channel] + delta, 0, 255);
        }
    }

    /// <summary>
    /// Converts gray samples between numeric formats using the given mode and overflow policy.
    /// ReinterpretBits copies the bytes unchanged. An 8-bit source goes through a lookup table,
    /// exact Gray16 to Gray8 normalization has a fast path, and everything else is decoded,
    /// converted and encoded one pixel at a time.
    /// </summary>
    private byte[] Convert(ReadOnlySpan<byte> frame, ImageSpec source, ImageSpec destination,
        NumericConversionMode mode, OverflowPolicy policy, bool autoStretch)
    {
        var sourceLayout = _calculator.Calculate(source);
        var destinationLayout = _calculator.Calculate(destination);
        Validate(frame, source, destination, sourceLayout);
        if (mode == NumericConversionMode.ReinterpretBits)
        {
            // Reinterpreting keeps the bytes as they are, so the frame size and both bit depths
            // must match exactly.
            if (sourceLayout.FrameSizeBytes != destinationLayout.FrameSizeBytes ||
                source.StorageBitDepth != destination.StorageBitDepth ||
                source.EffectiveBitDepth != destination.EffectiveBitDepth)
            {
                throw new InvalidOperationException("ReinterpretBits requires byte-compatible layouts.");
            }
            return frame.ToArray();
        }

        var output = new byte[(int)destinationLayout.FrameSizeBytes];
        var input = sourceLayout.Planes[0];
        var destinationPlane = destinationLayout.Planes[0];
        // Both sizes are whole bytes per sample, taken from the storage bit depth.
        var sampleSize = source.StorageBitDepth / 8;
        var pixelSize = destination.StorageBitDepth / 8;
        // Frame-based stretching applies only to ScaleFullRange; other modes ignore autoStretch.
        var rangeStretch = autoStretch && mode == NumericConversionMode.ScaleFullRange;
        // With stretching, the input range comes from the frame's actual samples; otherwise it is
        // the nominal range of the source format.
        var (minimum, maximum) = rangeStretch
            ? NumericPixelCodec.FrameRange(frame, source, input, true)
            : NumericPixelCodec.Range(source);
        var (targetMinimum, targetMaximum) = NumericPixelCodec.Range(destination);
        if (mode == NumericConversionMode.ScaleFullRange && sampleSize == 1)
        {
            // The table holds 256 encoded destination samples; for a 4-byte destination that is
            // 1024 stack bytes.
            Span<byte> lookup = stackalloc byte[256 * pixelSize];
            for (var index = 0; index < 256; index++)
            {
                // For signed 8-bit data the raw byte is reinterpreted, so index 200 scales the
                // value -56. This lets the table still be indexed by the raw byte.
                var value = source.PixelFormat == PixelFormatId.GrayS8 ? unchecked((sbyte)index) : index;
                var scaled = NumericPixelCodec.Scale(value, minimum, maximum,
                    targetMinimum, targetMaximum);
                NumericPixelCodec.Encode(scaled, lookup.Slice(index * pixelSize), destination, policy);
            }
            // Each source byte selects its precomputed entry. One-byte outputs are copied
            // directly, and wider ones are copied pixelSize bytes at a time.
            for (var row = 0; row < source.Height; row++)
            {
                var rowBytes = frame.Slice(row * input.RowStrideBytes, source.Width);
                var destinationRow = output.AsSpan(row * destinationPlane.RowStrideBytes,
                    destinationPlane.ActiveRowBytes);
                if (pixelSize == 1)
                {
                    for (var column = 0; column < rowBytes.Length; column++)
                        destinationRow[column] = lookup[rowBytes[column]];
                }
                else
                {
                    for (var column = 0; column < rowBytes.Length; column++)
                        lookup.Slice(rowBytes[column] * pixelSize, pixelSize)
                            .CopyTo(destinationRow.Slice(column * pixelSize));
                }
            }
            return output;
        }
        // Gray16 -> Gray8 rounded divide-by-257 fast path.
        if (!rangeStretch && mode == NumericConversionMode.ScaleFullRange &&
            source.PixelFormat == PixelFormatId.GrayU16 &&
            destination.PixelFormat == PixelFormatId.GrayU8 &&
            source.EffectiveBitDepth == 16 && destination.EffectiveBitDepth == 8 &&
            source.BitAlignment == BitAlignment.LsbAligned)
        {
            // This path is taken only without stretching, with LSB-aligned data and full 16-bit
            // and 8-bit effective depths.
            for (var row = 0; row < source.Height; row++)
            {
                var rowBytes = frame.Slice(
                    checked((int)(input.OffsetBytes + (long)row * input.RowStrideBytes)),
                    input.ActiveRowBytes);
                var destinationRow = output.AsSpan(
                    checked((int)(destinationPlane.OffsetBytes + (long)row * destinationPlane.RowStrideBytes)),
                    destinationPlane.ActiveRowBytes);
                for (var column = 0; column < source.Width; column++)
                {
                    var word = rowBytes.Slice(column * 2, 2);
                    var sample = source.ByteOrder == ByteOrder.LittleEndian
                        ? BinaryPrimitives.ReadUInt16LittleEndian(word)
                        : BinaryPrimitives.ReadUInt16BigEndian(word);
                    // Rounds value*255/65535: 65535 gives 255, 32768 gives 128, 128 gives 0 and
                    // 129 gives 1.
                    destinationRow[column] = (byte)((sample * 255 + 32767) / 65535);
                }
            }
            return output;
        }
        // Offsets use checked arithmetic, so a position past int range throws OverflowException
        // instead of wrapping.
        for (var row = 0; row < source.Height; row++)
            for (var column = 0; column < source.Width; column++)
            {
                var sourceOffset = checked((int)(input.OffsetBytes + (long)row * input.RowStrideBytes +
                    column * sampleSize));
                var destinationOffset = checked((int)(destinationPlane.OffsetBytes +
                    (long)row * destinationPlane.RowStrideBytes + column * pixelSize));
                var value = NumericPixelCodec.Decode(frame.Slice(sourceOffset), source);
                var converted = rangeStretch
                    ? NumericPixelCodec.Scale(value, minimum, maximum, targetMinimum, targetMaximum)
                    : NumericPixelCodec.Convert(value, source, destination, mode, policy);
                NumericPixelCodec.Encode(converted, output.AsSpan(destinationOffset), destination, policy);
            }
        return output;
    }

    /// <summary>
    /// Shifts each decoded sample left or right by bits and encodes it into the destination format
    /// under the overflow policy. The source and destination must have the same signedness.
    /// </summary>
    private byte[] Shift(ReadOnlySpan<byte> frame, ImageSpec source, ImageSpec destination,
        int bits, bool left, OverflowPolicy policy)
    {
        if (Signed(source) != Signed(destination))
            throw new InvalidOperationException("Shift requires matching signedness.");
        var sourceLayout = _calculator.Calculate(source);
        var destinationLayout = _calculator.Calculate(destination);
        Validate(frame, source, destination, sourceLayout);
        var output = new byte[(int)destinationLayout.FrameSizeBytes];
        var input = sourceLayout.Planes[0];
        var destinationPlane = destinationLayout.Planes[0];
        var sampleSize = source.StorageBitDepth / 8;
        var pixelSize = destination.StorageBitDepth / 8;
        // The codec's Shift gets the destination spec for left shifts and the source spec for
        // right shifts.
        var shiftSpec = left ? destination : source;
        for (var row = 0; row < source.Height; row++)
            for (var column = 0; column < source.Width; column++)
            {
                var sourceOffset = checked((int)(input.OffsetBytes + (long)row * input.RowStrideBytes + column * sampleSize));
                var destinationOffset = checked((int)(destinationPlane.OffsetBytes + (long)row * destinationPlane.RowStrideBytes + column * pixelSize));
                var shifted = NumericPixelCodec.Shift(NumericPixelCodec.Decode(frame.Slice(sourceOffset), source), bits, left, shiftSpec, policy);
                NumericPixelCodec.Encode(shifted, output.AsSpan(destinationOffset), destination, policy);
            }
        return output;
    }

    /// <summary>
    /// Swaps the byte order of every multi-byte sample, one row at a time, over each plane's active
    /// bytes. Because the output is a new zeroed array, any row padding stays zero.
    /// </summary>
    private byte[] SwapEndian(ReadOnlySpan<byte> frame, ImageSpec source, ImageSpec destination)
    {
        // The storage depths must match, and 8-bit data is rejected because it has no byte order
        // to swap.
        if (source.Width != destination.Width || source.Height != destination.Height ||
            source.StorageBitDepth != destination.StorageBitDepth || source.StorageBitDepth == 8)
            throw new ArgumentException("Endian swap requires matching multi-byte numeric formats.");
        var sourceLayout = _calculator.Calculate(source);
        var destinationLayout = _calculator.Calculate(destination);
        Validate(frame, source, destination, sourceLayout);
        var output = new byte[(int)destinationLayout.FrameSizeBytes];
        var input = sourceLayout.Planes[0];
        var destinationPlane = destinationLayout.Planes[0];
        var bytes = source.StorageBitDepth / 8;
        for (var row = 0; row < source.Height; row++)
        {
            var sourceRow = frame.Slice(checked((int)(input.OffsetBytes + (long)row * input.RowStrideBytes)), input.ActiveRowBytes);
            var destinationRow = output.AsSpan(checked((int)(destinationPlane.OffsetBytes + (long)row * destinationPlane.RowStrideBytes)), destinationPlane.ActiveRowBytes);
            NumericPixelCodec.SwapEndian(sourceRow, destinationRow, bytes);
        }
        return output;
    }

    private byte[] RgbToYuv(ReadOnlySpan<byte> frame, ImageSpec source, ImageSpec destination,
        ColorMatrix matrix, ColorRange range)
    {
        var rgb = Rgb(source);
        // An Rgb24 frame without an explicit stride is passed through as is; anything else is
        // first repacked to the Rgb24 layout the YUV converter takes.
        var converted = source.PixelFormat == PixelFormatId.Rgb24 && !source.RowStrideBytes.HasValue
            ? frame.ToArray()
            : _rgb.Convert(frame, source, rgb);
        return _yuv.Rgb24ToYuv(converted, rgb, destination, matrix, range);
    }

    private byte[] YuvToRgb(ReadOnlySpan<byte> frame, ImageSpec source, ImageSpec destination,
        ColorMatrix matrix, ColorRange range)
    {
        // The YUV converter always produces packed Rgb24, which is converted further only when the
        // destination is another format or has its own row stride.
        var converted = _yuv.YuvToRgb24(frame, source, matrix, range);
        var rgb = Rgb(source);
        return destination.PixelFormat == PixelFormatId.Rgb24 && !destination.RowStrideBytes.HasValue
            ? converted
            : _rgb.Convert(converted, rgb, destination);
    }

    /// <summary>
    /// Expands a gray frame to RGB. Each sample is scaled from the nominal range, or from the
    /// frame's own range when stretching, to 0..255 and written to all three channels. The output
    /// keeps the source's dimensions and is converted on unless the destination is packed Rgb24.
    /// </summary>
    private byte[] GrayToRgb(ReadOnlySpan<byte> frame, ImageSpec source, ImageSpec destination,
        bool autoStretch = false)
    {
        var layout = _calculator.Calculate(source);
        // Only the length is checked here; the source and destination dimensions are not compared.
        if (frame.Length != layout.FrameSizeBytes) throw new ArgumentException("Source frame length is invalid.");
        var rgb = Rgb(source);
        var rgbLayout = _calculator.Calculate(rgb);
        var output = new byte[(int)rgbLayout.FrameSizeBytes];
        var input = layout.Planes[0];
        var destinationPlane = rgbLayout.Planes[0];
        var sampleSize = source.StorageBitDepth / 8;
        var (minimum, maximum) = NumericPixelCodec.Range(source);
        if (autoStretch)
        {
            (minimum, maximum) = NumericPixelCodec.FrameRange(frame, source, input, true);
        }
        for (var row = 0; row < source.Height; row++)
            for (var column = 0; column < source.Width; column++)
            {
                var sourceOffset = checked((int)(input.OffsetBytes + (long)row * input.RowStrideBytes + column * sampleSize));
                var value = (byte)NumericPixelCodec.Scale(
                    NumericPixelCodec.Decode(frame.Slice(sourceOffset), source), minimum, maximum, 0, 255);
                var destinationOffset = checked((int)(destinationPlane.OffsetBytes + (long)row * destinationPlane.RowStrideBytes + column * 3));
                output[destinationOffset] = value;
                output[destinationOffset + 1] = value;
                output[destinationOffset + 2] = value;
            }
        return destination.PixelFormat == PixelFormatId.Rgb24 && !destination.RowStrideBytes.HasValue ? output : _rgb.Convert(output, rgb, destination);
    }

    /// <summary>
    /// Reduces RGB to gray using integer BT.709 weights with rounding, then re-encodes the Gray8
    /// result through Convert. Since the sample size is one byte, Convert uses its lookup-table
    /// path.
    /// </summary>
    private byte[] RgbToGray(ReadOnlySpan<byte> frame, ImageSpec source, ImageSpec destination,
        bool autoStretch)
    {
        var rgb = Rgb(source);
        ReadOnlySpan<byte> rgbFrame = source.PixelFormat == PixelFormatId.Rgb24 && !source.RowStrideBytes.HasValue
            ? frame
            : _rgb.Convert(frame, source, rgb);
        var grayscale = new byte[checked(source.Width * source.Height)];
        for (var index = 0; index < grayscale.Length; index++)
        {
            var offset = index * 3;
            // Pure red (255, 0, 0) gives (542130 + 5000) / 10000 = 54, and white gives 255.
            grayscale[index] = (byte)((2126 * rgbFrame[offset] + 7152 * rgbFrame[offset + 1] +
                722 * rgbFrame[offset + 2] + 5000) / 10000);
        }
        return Convert(grayscale, rgb with { PixelFormat = PixelFormatId.GrayU8 },
            destination, NumericConversionMode.ScaleFullRange, OverflowPolicy.Saturate,
            autoStretch);
    }

    /// <summary>
    /// Builds an Rgb24 frame with equal channels from the gray samples, then encodes it as YUV with
    /// the requested matrix and range.
    /// </summary>
    private byte[] GrayToYuv(ReadOnlySpan<byte> frame, ImageSpec source, ImageSpec destination,
        ColorMatrix matrix, ColorRange range, bool autoStretch = false)
    {
        var rgb = Rgb(source);
        var rgbBytes = GrayToRgb(frame, source, rgb, autoStretch);
        return _yuv.Rgb24ToYuv(rgbBytes, rgb, destination, matrix, range);
    }

    /// <summary>
    /// Extracts the first Width bytes of each row of plane 0 into a packed Gray8 buffer, expands
    /// limited range when needed, and hands the buffer to Convert for the destination format.
    /// </summary>
    private byte[] YuvRangeConvert(ReadOnlySpan<byte> frame, ImageSpec source, ImageSpec destination,
        ColorRange range, bool autoStretch)
    {
        var plane = _calculator.Calculate(source).Planes[0];
        var output = new byte[checked(source.Width * source.Height)];
        for (var row = 0; row < source.Height; row++)
            frame.Slice(row * plane.RowStrideBytes, source.Width).CopyTo(output.AsSpan(row * source.Width));
        // Limited data is expanded from 16..235 to 0..255 unless stretching a frame that is not
        // flat, since Convert's frame-range stretch then spans the full output range anyway.
        if (range == ColorRange.Limited && (!autoStretch || output.Min() == output.Max()))
            for (var index = 0; index < output.Length; index++)
                output[index] = (byte)NumericPixelCodec.Scale(output[index], 16, 235, 0, 255);
        return Convert(output, Rgb(source) with { PixelFormat = PixelFormatId.GrayU8 },
            destination, NumericConversionMode.ScaleFullRange, OverflowPolicy.Saturate,
            autoStretch);
    }

    /// <summary>
    /// Keeps the source's dimensions and other fields, and forces 8-bit little-endian LSB-aligned
    /// Rgb24 with the default stride.
    /// </summary>
    private static ImageSpec Rgb(ImageSpec source) => source with
    {
        PixelFormat = PixelFormatId.Rgb24,
        EffectiveBitDepth = 8,
        StorageBitDepth = 8,
        ByteOrder = ByteOrder.LittleEndian,
        BitAlignment = BitAlignment.LsbAligned,
        RowStrideBytes = null
    };

    /// <summary>
    /// Shared by the numeric paths: the frame must be exactly the computed size, and the dimensions
    /// must not change.
    /// </summary>
    private static void Validate(ReadOnlySpan<byte> frame, ImageSpec source, ImageSpec destination,
        FrameLayout sourceLayout)
    {
        if (source.Width != destination.Width || source.Height != destination.Height)
            throw new ArgumentException("Transformation does not resize frames.");
        if (frame.Length != sourceLayout.FrameSizeBytes)
            throw new ArgumentException("Source frame length is invalid.");
    }

    /// <summary>
    /// Only these three gray formats count as signed; every other format counts as unsigned.
    /// </summary>
    private static bool Signed(ImageSpec source) => source.PixelFormat is
        PixelFormatId.GrayS8 or PixelFormatId.GrayS16 or PixelFormatId.GrayS32;

    /// <summary>
    /// Reads the pixel in B, G, R order. Bt601 uses weights of 0.299, 0.587 and 0.114, and any
    /// other matrix uses BT.709; both round to nearest. For example, pure green (0, 255, 0) under
    /// Bt601 gives (149685 + 500) / 1000 = 150.
    /// </summary>
    internal static int ComputeLuma(ReadOnlySpan<byte> pixel, ColorMatrix matrix) => matrix == ColorMatrix.Bt601
        ? (299 * pixel[2] + 587 * pixel[1] + 114 * pixel[0] + 500) / 1000
        : (2126 * pixel[2] + 7152 * pixel[1] + 722 * pixel[0] + 5000) / 10000;
}
