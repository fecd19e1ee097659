/*
 * Converts whole frames pixel by pixel between RGB layouts, between YUV layouts, and between Rgb24
 * and YUV, and also reads or renders single YUV pixels. Each public conversion asks the injected
 * IFrameLayoutCalculator for the plane offsets and strides of both specs, checks the source length
 * against the layout, and then indexes bytes through those planes. YUV conversions pass through
 * full-resolution Y, U and V arrays: Deinterleave expands subsampled chroma to one value per
 * pixel, EncodeYuv and DecodeYuv convert colour, and Interleave averages chroma back down into the
 * destination planes. The static ReadPixel and RenderChannel take a precomputed layout instead and
 * locate chroma through GetOffsets.
 */
using PrismLoupe.Core.Imaging;

namespace PrismLoupe.Processing.Color;

/// <summary>
/// Moves each pixel's R, G and B between Rgb24, Bgr24, the 4-byte formats with one alpha byte, and
/// the two planar 8-bit formats, keeping width and height unchanged.
/// </summary>
public sealed class RgbLayoutConverter
{
    private readonly IFrameLayoutCalculator _calculator;
    public RgbLayoutConverter(IFrameLayoutCalculator calculator) => _calculator = calculator;
    /// <summary>
    /// Decodes every pixel to R, G, B with ReadRgb and re-encodes it with WriteRgb, so every
    /// supported pair of formats shares one path. An unsupported format on either side throws from
    /// those helpers at the first pixel.
    /// </summary>
    public byte[] Convert(ReadOnlySpan<byte> source, ImageSpec sourceSpec, ImageSpec destinationSpec)
    {
        if (sourceSpec.Width != destinationSpec.Width || sourceSpec.Height != destinationSpec.Height) throw new ArgumentException("RGB conversion does not resize images.");
        var sourceLayout = _calculator.Calculate(sourceSpec);
        var destinationLayout = _calculator.Calculate(destinationSpec);
        // The destination size must fit an int because the output is a single byte array.
        if (source.Length != sourceLayout.FrameSizeBytes || destinationLayout.FrameSizeBytes > int.MaxValue) throw new ArgumentException("Source frame length is invalid.");
        var output = new byte[(int)destinationLayout.FrameSizeBytes];
        for (var y = 0; y < sourceSpec.Height; y++) for (var x = 0; x < sourceSpec.Width; x++)
        {
            var (r, g, b) = ReadRgb(source, sourceSpec.PixelFormat, sourceLayout, x, y);
            WriteRgb(output, destinationSpec.PixelFormat, destinationLayout, x, y, r, g, b);
            // WriteRgb sets alpha to 255, so when both sides carry an alpha byte the source alpha
            // is copied over it. Rgba32 and Bgra32 keep alpha in the fourth byte and the
            // others keep it in the first, matching ReadRgb and WriteRgb.
            if (sourceSpec.PixelFormat is >= PixelFormatId.Argb32 and <= PixelFormatId.Abgr32 && destinationSpec.PixelFormat is >= PixelFormatId.Argb32 and <= PixelFormatId.Abgr32)
            {
                var sourceOffset = y * sourceLayout.Planes[0].RowStrideBytes + x * 4 + (sourceSpec.PixelFormat is PixelFormatId.Rgba32 or PixelFormatId.Bgra32 ? 3 : 0);
                var destinationOffset = y * destinationLayout.Planes[0].RowStrideBytes + x * 4 + (destinationSpec.PixelFormat is PixelFormatId.Rgba32 or PixelFormatId.Bgra32 ? 3 : 0);
                output[destinationOffset] = source[sourceOffset];
            }
        }
        return output;
    }
    /// <summary>
    /// Returns the pixel in R, G, B order whatever the stored byte order. Offsets are summed in
    /// long and converted with checked, so an offset beyond int range throws instead of wrapping.
    /// </summary>
    private static (byte R, byte G, byte B) ReadRgb(ReadOnlySpan<byte> source, PixelFormatId pixelFormat, FrameLayout layout, int x, int y)
    {
        if (pixelFormat is PixelFormatId.Rgb24 or PixelFormatId.Bgr24)
        {
            var plane = layout.Planes[0];
            var offset = checked((int)(plane.OffsetBytes + (long)y * plane.RowStrideBytes + x * 3));
            return pixelFormat == PixelFormatId.Rgb24 ? (source[offset], source[offset + 1], source[offset + 2]) : (source[offset + 2], source[offset + 1], source[offset]);
        }
        if (pixelFormat is >= PixelFormatId.Argb32 and <= PixelFormatId.Abgr32)
        {
            var plane = layout.Planes[0];
            var offset = checked((int)(plane.OffsetBytes + (long)y * plane.RowStrideBytes + x * 4));
            // Any format in the range not named here falls to the default arm and is read as
            // alpha, B, G, R, the mirror of Argb32's alpha, R, G, B.
            return pixelFormat switch
            {
                PixelFormatId.Argb32 => (source[offset + 1], source[offset + 2], source[offset + 3]),
                PixelFormatId.Rgba32 => (source[offset], source[offset + 1], source[offset + 2]),
                PixelFormatId.Bgra32 => (source[offset + 2], source[offset + 1], source[offset]),
                _ => (source[offset + 3], source[offset + 2], source[offset + 1]),
            };
        }
        if (pixelFormat is PixelFormatId.Rgb24Planar or PixelFormatId.Bgr24Planar)
        {
            var r = ReadSample(source, layout.Planes[0], x, y); var g = ReadSample(source, layout.Planes[1], x, y); var b = ReadSample(source, layout.Planes[2], x, y);
            // Bgr24Planar's layout puts blue in plane 0 and red in plane 2, so those two samples
            // swap.
            return pixelFormat == PixelFormatId.Rgb24Planar ? (r, g, b) : (b, g, r);
        }
        throw new ArgumentException("RGB packed or planar format required.");
    }
    /// <summary>
    /// Mirrors ReadRgb. Alpha bytes are always written as 255, and the planar branches place one
    /// byte per plane at the same x and y.
    /// </summary>
    private static void WriteRgb(Span<byte> destination, PixelFormatId pixelFormat, FrameLayout layout, int x, int y, byte r, byte g, byte b)
    {
        if (pixelFormat is PixelFormatId.Rgb24 or PixelFormatId.Bgr24)
        {
            var plane = layout.Planes[0];
            var offset = checked((int)(plane.OffsetBytes + (long)y * plane.RowStrideBytes + x * 3));
            if (pixelFormat == PixelFormatId.Rgb24) { destination[offset] = r; destination[offset + 1] = g; destination[offset + 2] = b; }
            else { destination[offset] = b; destination[offset + 1] = g; destination[offset + 2] = r; }
            return;
        }
        if (pixelFormat is >= PixelFormatId.Argb32 and <= PixelFormatId.Abgr32)
        {
            var plane = layout.Planes[0];
            var offset = checked((int)(plane.OffsetBytes + (long)y * plane.RowStrideBytes + x * 4));
            switch (pixelFormat)
            {
                case PixelFormatId.Argb32: destination[offset] = 255; destination[offset + 1] = r; destination[offset + 2] = g; destination[offset + 3] = b; break;
                case PixelFormatId.Rgba32: destination[offset] = r; destination[offset + 1] = g; destination[offset + 2] = b; destination[offset + 3] = 255; break;
                case PixelFormatId.Bgra32: destination[offset] = b; destination[offset + 1] = g; destination[offset + 2] = r; destination[offset + 3] = 255; break;
                default: destination[offset] = 255; destination[offset + 1] = b; destination[offset + 2] = g; destination[offset + 3] = r; break;
            }
            return;
        }
        if (pixelFormat is PixelFormatId.Rgb24Planar or PixelFormatId.Bgr24Planar)
        {
            if (pixelFormat == PixelFormatId.Rgb24Planar) { WriteSample(destination, layout.Planes[0], x, y, r); WriteSample(destination, layout.Planes[1], x, y, g); WriteSample(destination, layout.Planes[2], x, y, b); }
            else { WriteSample(destination, layout.Planes[0], x, y, b); WriteSample(destination, layout.Planes[1], x, y, g); WriteSample(destination, layout.Planes[2], x, y, r); }
            return;
        }
        throw new ArgumentException("RGB packed or planar format required.");
    }
    /// <summary>
    /// Reads one byte per sample at column x, so planar samples are handled as 8-bit.
    /// </summary>
    private static byte ReadSample(ReadOnlySpan<byte> source, PlaneLayout p, int x, int y) => source[checked((int)(p.OffsetBytes + (long)y * p.RowStrideBytes + x))];
    private static void WriteSample(Span<byte> destination, PlaneLayout p, int x, int y, byte value) => destination[checked((int)(p.OffsetBytes + (long)y * p.RowStrideBytes + x))] = value;
}

public sealed class YuvConverter
{
    private readonly IFrameLayoutCalculator _calculator;
    public YuvConverter(IFrameLayoutCalculator calculator) => _calculator = calculator;
    /// <summary>
    /// Changes only layout or subsampling. For example, I444 to I420 keeps Y and averages each 2×2
    /// chroma block, while I420 to I444 repeats each chroma sample over its 2×2 block.
    /// </summary>
    public byte[] ConvertLayout(ReadOnlySpan<byte> source, ImageSpec sourceSpec, ImageSpec destinationSpec)
    {
        ValidateSameSize(sourceSpec, destinationSpec);
        var sourceLayout = _calculator.Calculate(sourceSpec);
        var destinationLayout = _calculator.Calculate(destinationSpec);
        ValidateLength(source, sourceLayout);
        var (y, u, v) = Deinterleave(source, sourceSpec, sourceLayout);
        return Interleave(y, u, v, destinationSpec, destinationLayout);
    }
    /// <summary>
    /// Encodes each pixel to full-resolution Y, U and V rounded to bytes, then lets Interleave
    /// subsample chroma to yuvSpec's format.
    /// </summary>
    public byte[] Rgb24ToYuv(ReadOnlySpan<byte> rgb, ImageSpec rgbSpec, ImageSpec yuvSpec, ColorMatrix matrix, ColorRange range)
    {
        ValidateSameSize(rgbSpec, yuvSpec); if (rgbSpec.PixelFormat != PixelFormatId.Rgb24) throw new ArgumentException("Rgb24 input required.");
        var rgbLayout = _calculator.Calculate(rgbSpec); var yuvLayout = _calculator.Calculate(yuvSpec); ValidateLength(rgb, rgbLayout);
        var count = checked(rgbSpec.Width * rgbSpec.Height);
        var y = new byte[count]; var u = new byte[count]; var v = new byte[count];
        var tp = rgbLayout.Planes[0];
        for (var row = 0; row < rgbSpec.Height; row++) for (var x = 0; x < rgbSpec.Width; x++)
        {
            var o = checked((int)(tp.OffsetBytes + (long)row * tp.RowStrideBytes + x * 3));
            var (yy, uu, vv) = EncodeYuv(rgb[o], rgb[o + 1], rgb[o + 2], matrix, range);
            var i = row * rgbSpec.Width + x; y[i] = Round(yy); u[i] = Round(uu); v[i] = Round(vv);
        }
        return Interleave(y, u, v, yuvSpec, yuvLayout);
    }
    /// <summary>
    /// Chroma is expanded to one sample per pixel before decoding. The output spec copies the YUV
    /// size and leaves the stride null for the calculator to choose.
    /// </summary>
    public byte[] YuvToRgb24(ReadOnlySpan<byte> yuv, ImageSpec yuvSpec, ColorMatrix matrix, ColorRange range)
    {
        var yuvLayout = _calculator.Calculate(yuvSpec); ValidateLength(yuv, yuvLayout);
        var (y, u, v) = Deinterleave(yuv, yuvSpec, yuvLayout);
        var rgbSpec = yuvSpec with { PixelFormat = PixelFormatId.Rgb24, EffectiveBitDepth = 8, StorageBitDepth = 8, RowStrideBytes = null };
        var rgbLayout = _calculator.Calculate(rgbSpec); var output = new byte[(int)rgbLayout.FrameSizeBytes];
        var tp = rgbLayout.Planes[0];
        for (var row = 0; row < yuvSpec.Height; row++) for (var x = 0; x < yuvSpec.Width; x++)
        {
            var i = row * yuvSpec.Width + x;
            var (r, g, b) = DecodeYuv(y[i], u[i], v[i], matrix, range);
            var o = checked((int)(tp.OffsetBytes + (long)row * tp.RowStrideBytes + x * 3));
            output[o] = Round(r); output[o + 1] = Round(g); output[o + 2] = Round(b);
        }
        return output;
    }
    /// <summary>
    /// yOffset is the start of the Y row and chromaRow
    /// selects the chroma row. With two planes, both U and V come from the interleaved plane and
    /// the returned stride is 2; with separate planes it is 1.
    /// </summary>
    private static (int YOffset, int UOffset, int VOffset, int UVStride) GetOffsets(FrameLayout layout, int row, int chromaRow)
    {
        var y = layout.Planes[0];
        var c0 = layout.Planes[1];
        var combinedUV = layout.Planes.Count == 2;
        // A first chroma plane marked ChromaU or ChromaUv makes it the U source. Otherwise U comes from
        // plane 2 when there are three planes, or from the second byte of each pair when there are
        // two.
        var uFirst = c0.Component is PlaneComponent.ChromaU or PlaneComponent.ChromaUv;
        var u = uFirst || combinedUV ? c0 : layout.Planes[2];
        var v = !uFirst || combinedUV ? c0 : layout.Planes[2];
        var yOffset = checked((int)y.OffsetBytes + row * y.RowStrideBytes);
        var uOffset = checked(checked((int)u.OffsetBytes + chromaRow * u.RowStrideBytes) + (combinedUV && !uFirst ? 1 : 0));
        var vOffset = checked(checked((int)v.OffsetBytes + chromaRow * v.RowStrideBytes) + (combinedUV && uFirst ? 1 : 0));
        return (yOffset, uOffset, vOffset, combinedUV ? 2 : 1);
    }
    /// <summary>
    /// Returns the pixel's Y, U and V codes plus its chroma column x/sx and chroma row y/sy. For
    /// I420 at (5, 3) the chroma position is (2, 1).
    /// </summary>
    public static (byte Y, byte U, byte V, int ChromaX, int ChromaY) ReadPixel(ReadOnlySpan<byte> frame, ImageSpec spec, FrameLayout layout, int x, int y)
    {
        ValidateLength(frame, layout);
        // The uint casts also reject negative coordinates in the same comparison.
        if ((uint)x >= spec.Width || (uint)y >= spec.Height) throw new ArgumentOutOfRangeException(nameof(x));
        var (sx, sy) = Subsampling(spec.PixelFormat);
        var (yOffset, uOffset, vOffset, step) = GetOffsets(layout, y, y / sy);
        // Chroma steps are 1 byte for separate planes and 2 for an interleaved pair, so NV12 at x
        // = 5 reads the pair at offset 4 from the chroma row start.
        var chromaOffset = x / sx * step;
        return (frame[yOffset + x], frame[uOffset + chromaOffset], frame[vOffset + chromaOffset], x / sx, y / sy);
    }
    /// <summary>
    /// Renders 4 bytes per pixel, always decoded with BT.709 limited range. The Y, U and V views
    /// show that single code as grey.
    /// </summary>
    public static byte[] RenderChannel(ReadOnlySpan<byte> frame, ImageSpec spec, FrameLayout layout, YuvView view, CancellationToken token = default)
    {
        ValidateLength(frame, layout); var output = new byte[checked(spec.Width * spec.Height * 4)];
        RenderPixels(frame, spec, layout, output, ColorMatrix.Bt709, ColorRange.Limited, token, view);
        return output;
    }
    /// <summary>
    /// Reads U and V once per horizontal chroma group and then sx consecutive Y bytes from the row
    /// start, so each chroma sample is repeated across its group. Cancellation is checked once per
    /// row.
    /// </summary>
    internal static void RenderPixels(ReadOnlySpan<byte> frame, ImageSpec spec, FrameLayout layout, Span<byte> output, ColorMatrix matrix, ColorRange range, CancellationToken token, YuvView view = YuvView.Color)
    {
        var (sx, sy) = Subsampling(spec.PixelFormat); var write = 0;
        for (var y = 0; y < spec.Height; y++)
        {
            token.ThrowIfCancellationRequested();
            var (yRow, uRow, vRow, stride) = GetOffsets(layout, y, y / sy);
            for (var x = 0; x < spec.Width; x += sx)
            {
                var uCode = frame[uRow]; var vCode = frame[vRow];
                for (var sourceSample = 0; sourceSample < sx; sourceSample++)
                {
                    var yCode = frame[yRow++];
                    if (view is YuvView.Y or YuvView.U or YuvView.V)
                    {
                        var code = view switch { YuvView.Y => yCode, YuvView.U => uCode, _ => vCode };
                        output[write++] = code; output[write++] = code; output[write++] = code; output[write++] = 255;
                    }
                    else
                    {
                        // The UV view decodes with a luma code of 128 so that only chroma changes
                        // the colour.
                        var (r, g, b) = DecodeYuv(view == YuvView.UV ? (byte)128 : yCode, uCode, vCode, matrix, range);
                        // Output byte order is B, G, R, then an opaque alpha of 255.
                        output[write++] = Round(b); output[write++] = Round(g); output[write++] = Round(r); output[write++] = 255;
                    }
                }
                // Advances to the next chroma sample, or to the next pair when chroma is
                // interleaved.
                uRow += stride; vRow += stride;
            }
        }
    }
    /// <summary>
    /// Produces three width×height arrays in which each pixel takes the chroma of its block
    /// (x/sampleX, row/sampleY), so subsampled chroma is repeated, not interpolated. An interleaved
    /// chroma plane is used in preference to separate Cb and Cr planes.
    /// </summary>
    private static (byte[] Y, byte[] U, byte[] V) Deinterleave(ReadOnlySpan<byte> data, ImageSpec spec, FrameLayout layout)
    {
        var count = checked(spec.Width * spec.Height); var y = new byte[count]; var u = new byte[count]; var v = new byte[count];
        var yPlane = layout.Planes[0];
        for (var row = 0; row < spec.Height; row++) for (var x = 0; x < spec.Width; x++) y[row * spec.Width + x] = data[checked((int)(yPlane.OffsetBytes + (long)row * yPlane.RowStrideBytes + x))];
        var (sampleX, sampleY) = Subsampling(spec.PixelFormat);
        var u0 = layout.Planes.FirstOrDefault(p => p.Component == PlaneComponent.ChromaU); var v0 = layout.Planes.FirstOrDefault(p => p.Component == PlaneComponent.ChromaV);
        var uv = layout.Planes.FirstOrDefault(p => p.Component is PlaneComponent.ChromaUv or PlaneComponent.ChromaVu);
        for (var row = 0; row < spec.Height; row++) for (var x = 0; x < spec.Width; x++)
        {
            var sx = x / sampleX; var sy = row / sampleY; var i = row * spec.Width + x;
            // Each pair is two bytes, and ChromaVu stores V first.
            if (uv is not null) { var o = checked((int)(uv.OffsetBytes + (long)sy * uv.RowStrideBytes + sx * 2)); var cr = uv.Component == PlaneComponent.ChromaVu; u[i] = data[o + (cr ? 1 : 0)]; v[i] = data[o + (cr ? 0 : 1)]; }
            else if (u0 is not null && v0 is not null) { u[i] = data[checked((int)(u0.OffsetBytes + (long)sy * u0.RowStrideBytes + sx))]; v[i] = data[checked((int)(v0.OffsetBytes + (long)sy * v0.RowStrideBytes + sx))]; }
            else throw new ArgumentException("YUV format required.");
        }
        return (y, u, v);
    }
    /// <summary>
    /// Copies each Y row into place, then fills every chroma plane sample from the average of its
    /// sx×sy block of full-resolution U and V. Interleaved planes receive the pair in ChromaUv or ChromaVu
    /// order, spaced by BytesPerSample.
    /// </summary>
    private static byte[] Interleave(byte[] y, byte[] u, byte[] v, ImageSpec spec, FrameLayout layout)
    {
        var output = new byte[(int)layout.FrameSizeBytes];
        var yPlane = layout.Planes[0];
        for (var row = 0; row < spec.Height; row++) y.AsSpan(row * spec.Width, spec.Width).CopyTo(output.AsSpan(checked((int)(yPlane.OffsetBytes + (long)row * yPlane.RowStrideBytes)), spec.Width));
        var (sx, sy) = Subsampling(spec.PixelFormat);
        foreach (var plane in layout.Planes.Skip(1))
            for (var pr = 0; pr < plane.HeightSamples; pr++) for (var px = 0; px < plane.WidthSamples; px++)
            {
                var (sampleU, sampleV) = Average(u, v, spec.Width, spec.Height, px * sx, pr * sy, sx, sy);
                var offset = checked((int)(plane.OffsetBytes + (long)pr * plane.RowStrideBytes + px * plane.BytesPerSample));
                if (plane.Component == PlaneComponent.ChromaU) output[offset] = sampleU;
                else if (plane.Component == PlaneComponent.ChromaV) output[offset] = sampleV;
                else { var swap = plane.Component != PlaneComponent.ChromaUv; output[offset] = swap ? sampleV : sampleU; output[offset + 1] = swap ? sampleU : sampleV; }
            }
        return output;
    }
    /// <summary>
    /// Clips the block to the image so edge blocks average fewer pixels, and rounds halves up. For
    /// example, codes 10, 11, 12 and 12 sum to 45 and give (45 + 2) / 4 = 11.
    /// </summary>
    private static (byte U, byte V) Average(byte[] u, byte[] v, int width, int height, int left, int top, int sampleWidth, int sampleHeight)
    {
        var sumU = 0; var sumV = 0; var count = 0;
        for (var y = top; y < Math.Min(height, top + sampleHeight); y++) for (var x = left; x < Math.Min(width, left + sampleWidth); x++) { var i = y * width + x; sumU += u[i]; sumV += v[i]; count++; }
        return ((byte)((sumU + count / 2) / count), (byte)((sumV + count / 2) / count));
    }
    /// <summary>
    /// Gives the horizontal and vertical chroma divisors: (2, 2) for 4:2:0, (2, 1) for 4:2:2, and
    /// (1, 1) for 4:4:4. Any other format throws, so the YUV methods that
    /// call this reject RGB formats.
    /// </summary>
    private static (int WidthSamples, int HeightSamples) Subsampling(PixelFormatId format) => format switch
    {
        PixelFormatId.I420 or PixelFormatId.Yv12 or PixelFormatId.Nv12 or PixelFormatId.Nv21 => (2, 2),
        PixelFormatId.I422 or PixelFormatId.Yv16 or PixelFormatId.Nv16 or PixelFormatId.Nv61 => (2, 1),
        PixelFormatId.Yuv444P or PixelFormatId.Yvu444P or PixelFormatId.Yuv444SpUv or PixelFormatId.Yuv444SpVu => (1, 1),
        _ => throw new ArgumentException("YUV format required.")
    };
    /// <summary>
    /// Full-range luma is the kr/kg/kb weighted sum, and U and V are scaled colour differences
    /// centred on 128. Limited range then maps luma into 16–235 and scales chroma by 224/255. White
    /// (255, 255, 255) gives Y 255 and U, V 128 in full range, and Y 235 in limited range.
    /// </summary>
    private static (double Y, double U, double V) EncodeYuv(byte r, byte g, byte b, ColorMatrix matrix, ColorRange range)
    {
        var kr = matrix == ColorMatrix.Bt601 ? .299 : .2126; var kb = matrix == ColorMatrix.Bt601 ? .114 : .0722; var kg = 1 - kr - kb;
        var y = kr * r + kg * g + kb * b; var u = 128 + (b - y) / (2 * (1 - kb)); var v = 128 + (r - y) / (2 * (1 - kr));
        if (range == ColorRange.Limited) { y = 16 + y * 219 / 255; u = 128 + (u - 128) * 224 / 255; v = 128 + (v - 128) * 224 / 255; }
        return (y, u, v);
    }
    /// <summary>
    /// Inverts EncodeYuv. Limited codes are first stretched back (Y 16 becomes 0, Y 235 becomes
    /// 255), R and B follow from V and U, and G is solved from the luma equation. Results can fall
    /// outside 0–255 and are clamped by Round.
    /// </summary>
    private static (double R, double G, double B) DecodeYuv(byte y, byte u, byte v, ColorMatrix matrix, ColorRange range)
    {
        double yy = y, uu = u, vv = v;
        if (range == ColorRange.Limited) { yy = (yy - 16) * 255 / 219; uu = 128 + (uu - 128) * 255 / 224; vv = 128 + (vv - 128) * 255 / 224; }
        var kr = matrix == ColorMatrix.Bt601 ? .299 : .2126; var kb = matrix == ColorMatrix.Bt601 ? .114 : .0722; var kg = 1 - kr - kb;
        var r = yy + 2 * (1 - kr) * (vv - 128); var b = yy + 2 * (1 - kb) * (uu - 128); var g = (yy - kr * r - kb * b) / kg;
        return (r, g, b);
    }
    /// <summary>
    /// Rounds halves away from zero and then clamps, so 255.6 becomes 255 and -0.5 becomes 0.
    /// </summary>
    private static byte Round(double value) => (byte)Math.Clamp((int)Math.Round(value, MidpointRounding.AwayFromZero), 0, 255);
    private static void ValidateSameSize(ImageSpec a, ImageSpec b) { if (a.Width != b.Width || a.Height != b.Height) throw new ArgumentException("Conversion does not resize images."); }
    /// <summary>
    /// Frame length must equal the layout's frame size exactly, so both extra and missing bytes
    /// throw.
    /// </summary>
    private static void ValidateLength(ReadOnlySpan<byte> frame, FrameLayout layout) { if (frame.Length != layout.FrameSizeBytes) throw new ArgumentException("Frame length does not match layout."); }
}
