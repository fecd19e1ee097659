/*
 * Turns an ImageSpec into a byte layout of one frame's planes, and from that into a count of whole
 * frames in a file. Calculate validates the spec first, collecting every rule breach before
 * throwing once, and then dispatches on the pixel format to a builder. Each builder picks
 * per-plane width, height, bytes per pixel and stride. CreateLayout then stacks the planes back to
 * back and sums their sizes. CalculateFileSource reuses Calculate and divides the file length by
 * the resulting frame size.
 */
namespace PrismLoupe.Core.Imaging;

/// <summary>
/// Stateless, so one instance can serve any number of specs.
/// </summary>
public sealed class FrameLayoutCalculator : IFrameLayoutCalculator
{
    /// <summary>
    /// Validation runs before the format switch, so a spec with an unsupported format but bad
    /// depths gets ImageSpecValidationException, not ArgumentOutOfRangeException.
    /// </summary>
    public FrameLayout Calculate(ImageSpec imageSpec)
    {
        ArgumentNullException.ThrowIfNull(imageSpec);
        ValidateCommon(imageSpec);

        // Packed formats use a single plane whose bytes per pixel sets the active row. Planar and
        // semi-planar formats emit a luma plane followed by chroma planes in the listed order, and
        // that order is the order of bytes in memory.
        return imageSpec.PixelFormat switch
        {
            PixelFormatId.GrayU8 or PixelFormatId.GrayS8 =>
                CreatePacked(imageSpec, PlaneComponent.Gray, 1),
            PixelFormatId.GrayU16 or PixelFormatId.GrayS16 =>
                CreatePacked(imageSpec, PlaneComponent.Gray, 2),
            PixelFormatId.GrayU32 or PixelFormatId.GrayS32 =>
                CreatePacked(imageSpec, PlaneComponent.Gray, 4),
            PixelFormatId.Rgb24 =>
                CreatePacked(imageSpec, PlaneComponent.PackedRgb, 3),
            PixelFormatId.Bgr24 =>
                CreatePacked(imageSpec, PlaneComponent.PackedBgr, 3),
            PixelFormatId.Argb32 =>
                CreatePacked(imageSpec, PlaneComponent.PackedArgb, 4),
            PixelFormatId.Rgba32 =>
                CreatePacked(imageSpec, PlaneComponent.PackedRgba, 4),
            PixelFormatId.Bgra32 =>
                CreatePacked(imageSpec, PlaneComponent.PackedBgra, 4),
            PixelFormatId.Abgr32 =>
                CreatePacked(imageSpec, PlaneComponent.PackedAbgr, 4),
            PixelFormatId.Rgb24Planar =>
                CreatePlanar444(
                    imageSpec,
                    PlaneComponent.Red,
                    PlaneComponent.Green,
                    PlaneComponent.Blue),
            PixelFormatId.Bgr24Planar =>
                CreatePlanar444(
                    imageSpec,
                    PlaneComponent.Blue,
                    PlaneComponent.Green,
                    PlaneComponent.Red),
            PixelFormatId.Nv12 =>
                CreateSemiPlanar420(imageSpec, PlaneComponent.ChromaUv),
            PixelFormatId.Nv21 =>
                CreateSemiPlanar420(imageSpec, PlaneComponent.ChromaVu),
            PixelFormatId.Nv16 =>
                CreateSemiPlanar422(imageSpec, PlaneComponent.ChromaUv),
            PixelFormatId.Nv61 =>
                CreateSemiPlanar422(imageSpec, PlaneComponent.ChromaVu),
            PixelFormatId.I420 =>
                CreatePlanar420(
                    imageSpec,
                    PlaneComponent.ChromaU,
                    PlaneComponent.ChromaV),
            PixelFormatId.Yv12 =>
                CreatePlanar420(
                    imageSpec,
                    PlaneComponent.ChromaV,
                    PlaneComponent.ChromaU),
            PixelFormatId.I422 =>
                CreatePlanar422(
                    imageSpec,
                    PlaneComponent.ChromaU,
                    PlaneComponent.ChromaV),
            PixelFormatId.Yv16 =>
                CreatePlanar422(
                    imageSpec,
                    PlaneComponent.ChromaV,
                    PlaneComponent.ChromaU),
            PixelFormatId.Yuv444SpUv =>
                CreateSemiPlanar444(imageSpec, PlaneComponent.ChromaUv),
            PixelFormatId.Yuv444SpVu =>
                CreateSemiPlanar444(imageSpec, PlaneComponent.ChromaVu),
            PixelFormatId.Yuv444P =>
                CreatePlanar444(
                    imageSpec,
                    PlaneComponent.Luma,
                    PlaneComponent.ChromaU,
                    PlaneComponent.ChromaV),
            PixelFormatId.Yvu444P =>
                CreatePlanar444(
                    imageSpec,
                    PlaneComponent.Luma,
                    PlaneComponent.ChromaV,
                    PlaneComponent.ChromaU),
            _ =>
                throw new ArgumentOutOfRangeException(
                    nameof(imageSpec),
                    imageSpec.PixelFormat,
                    "Unsupported pixel format.")
        };
    }

    /// <summary>
    /// Example: a 640x480 NV12 frame is 460800 bytes, so a 1000000-byte file gives 2 whole frames
    /// and 78400 trailing bytes.
    /// </summary>
    public FileSource CalculateFileSource(
        string path,
        long lengthBytes,
        ImageSpec imageSpec)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfNegative(lengthBytes);

        // Validation rejects zero width, height and stride, so every plane built here has a
        // positive size and the frame size is never zero.
        var layout = Calculate(imageSpec);
        var wholeFrameCount = lengthBytes / layout.FrameSizeBytes;
        var trailingBytes = lengthBytes % layout.FrameSizeBytes;
        return new FileSource(
            path,
            lengthBytes,
            imageSpec,
            layout,
            wholeFrameCount,
            trailingBytes);
    }

    /// <summary>
    /// Gathers every failed rule into one list so the caller sees all problems at once, not just
    /// the first.
    /// </summary>
    private static void ValidateCommon(ImageSpec spec)
    {
        var errors = new List<string>();
        if (spec.Width <= 0)
        {
            errors.Add("Width must be greater than zero.");
        }

        if (spec.Height <= 0)
        {
            errors.Add("Height must be greater than zero.");
        }

        // A null stride is allowed and means tightly packed rows.
        if (spec.RowStrideBytes is { } stride && stride <= 0)
        {
            errors.Add("Row stride must be greater than zero when specified.");
        }

        if (spec.FrameCount is { } frameCount && frameCount < 0)
        {
            errors.Add("Frame count cannot be negative.");
        }

        ValidateBitDepth(spec, errors);
        // A Bayer pattern is accepted only on GrayU8 or GrayU16 data, and only when the image is
        // at least 2x2.
        if (spec.Bayer != BayerPattern.None)
        {
            var isBayerFormat = spec.PixelFormat
                is PixelFormatId.GrayU8
                or PixelFormatId.GrayU16;
            if (!isBayerFormat)
            {
                errors.Add("Bayer 仅支持 U8 或 U16 单通道数据。");
            }

            if (spec.Width < 2 || spec.Height < 2)
            {
                errors.Add("Bayer 图像至少需要 2 × 2 像素。");
            }
        }
        // Stride-against-row-size checks are not done here; ResolveStride throws for them later,
        // as a separate single-error exception.
        ValidateChromaDimensions(spec, errors);

        if (errors.Count > 0)
        {
            throw new ImageSpecValidationException(errors);
        }
    }

    private static void ValidateBitDepth(
        ImageSpec spec,
        List<string> errors)
    {
        // The default branch covers GrayU8, GrayS8 and every RGB and YUV format, which all require
        // 8-bit storage and effective depth.
        switch (spec.PixelFormat)
        {
            case PixelFormatId.GrayU16
            or PixelFormatId.GrayS16:
            {
                var validStorage = spec.StorageBitDepth == 16;
                // Effective depth may be less than storage, for example 12 significant bits stored
                // in 16.
                var validEffective = spec.EffectiveBitDepth is >= 10 and <= 16;
                if (!(validStorage && validEffective))
                {
                    errors.Add(
                        "16-bit gray formats require storage depth 16 and " +
                        "effective depth from 10 through 16.");
                }
                break;
            }
            case PixelFormatId.GrayU32
            or PixelFormatId.GrayS32:
                if (spec.StorageBitDepth != 32 || spec.EffectiveBitDepth != 32)
                {
                    errors.Add(
                        "32-bit gray formats require effective and storage depth 32.");
                }
                break;
            default:
                if (spec.StorageBitDepth != 8 || spec.EffectiveBitDepth != 8)
                {
                    errors.Add(
                        "This pixel format requires effective and storage depth 8.");
                }
                break;
        }
    }

    private static void ValidateChromaDimensions(
        ImageSpec spec,
        List<string> errors)
    {
        // Both 4:2:0 and 4:2:2 halve chroma horizontally, so both need an even width; 4:4:4
        // formats need neither.
        var requiresEvenWidth = spec.PixelFormat is
            PixelFormatId.Nv12 or
            PixelFormatId.Nv21 or
            PixelFormatId.Nv16 or
            PixelFormatId.Nv61 or
            PixelFormatId.I420 or
            PixelFormatId.Yv12 or
            PixelFormatId.I422 or
            PixelFormatId.Yv16;
        // Only 4:2:0 also halves chroma vertically, so only these need an even height.
        var requiresEvenHeight = spec.PixelFormat is
            PixelFormatId.Nv12 or
            PixelFormatId.Nv21 or
            PixelFormatId.I420 or
            PixelFormatId.Yv12;

        if (requiresEvenWidth && spec.Width % 2 != 0)
        {
            errors.Add("The selected YUV format requires an even width.");
        }

        if (requiresEvenHeight && spec.Height % 2 != 0)
        {
            errors.Add("The selected YUV 4:2:0 format requires an even height.");
        }
    }

    private static FrameLayout CreatePacked(
        ImageSpec spec,
        PlaneComponent component,
        int bytesPerPixel)
    {
        // Checked multiplication throws OverflowException rather than a validation error when a
        // huge width overflows, for example width times 4 past int range.
        var activeRowBytes = checked(spec.Width * bytesPerPixel);
        var stride = ResolveStride(spec, activeRowBytes);
        return CreateLayout((
            component,
            spec.Width,
            spec.Height,
            bytesPerPixel,
            activeRowBytes,
            stride));
    }

    private static FrameLayout CreatePlanar444(
        ImageSpec spec,
        PlaneComponent first,
        PlaneComponent second,
        PlaneComponent third)
    {
        // Each plane holds one byte per sample, and all three share one stride resolved against
        // Width.
        var stride = ResolveStride(spec, spec.Width);
        return CreateLayout(
            (first, spec.Width, spec.Height, 1, spec.Width, stride),
            (second, spec.Width, spec.Height, 1, spec.Width, stride),
            (third, spec.Width, spec.Height, 1, spec.Width, stride));
    }

    private static FrameLayout CreateSemiPlanar420(
        ImageSpec spec,
        PlaneComponent chroma)
    {
        // The interleaved chroma row holds Width/2 pairs of 2 bytes, which is Width bytes, so it
        // reuses the luma stride. Example: 640x480 gives a 307200-byte luma plane and a
        // 153600-byte chroma plane at offset 307200.
        var lumaStride = ResolveStride(spec, spec.Width);
        return CreateLayout(
            (PlaneComponent.Luma, spec.Width, spec.Height, 1, spec.Width, lumaStride),
            (
                chroma,
                spec.Width / 2,
                spec.Height / 2,
                2,
                spec.Width,
                lumaStride));
    }

    private static FrameLayout CreateSemiPlanar422(
        ImageSpec spec,
        PlaneComponent chroma)
    {
        // Same as 4:2:0 except that chroma keeps full height, so the chroma plane is as large as
        // the luma plane.
        var lumaStride = ResolveStride(spec, spec.Width);
        return CreateLayout(
            (PlaneComponent.Luma, spec.Width, spec.Height, 1, spec.Width, lumaStride),
            (
                chroma,
                spec.Width / 2,
                spec.Height,
                2,
                spec.Width,
                lumaStride));
    }

    private static FrameLayout CreatePlanar420(
        ImageSpec spec,
        PlaneComponent firstChroma,
        PlaneComponent secondChroma)
    {
        var lumaStride = ResolveStride(spec, spec.Width);
        // Chroma stride is the luma stride halved. Example: for 640x480 I420 the stride is 640, so
        // chroma planes are 320x240 with stride 320 at offsets 307200 and 384000, and the frame is
        // 460800 bytes.
        var chromaStride = ResolveSubsampledPlanarStride(
            lumaStride,
            spec.Width / 2);
        var chromaWidth = spec.Width / 2;
        var chromaHeight = spec.Height / 2;

        return CreateLayout(
            (PlaneComponent.Luma, spec.Width, spec.Height, 1, spec.Width, lumaStride),
            (firstChroma, chromaWidth, chromaHeight, 1, chromaWidth, chromaStride),
            (secondChroma, chromaWidth, chromaHeight, 1, chromaWidth, chromaStride));
    }

    private static FrameLayout CreatePlanar422(
        ImageSpec spec,
        PlaneComponent firstChroma,
        PlaneComponent secondChroma)
    {
        var lumaStride = ResolveStride(spec, spec.Width);
        var chromaStride = ResolveSubsampledPlanarStride(
            lumaStride,
            spec.Width / 2);
        // Vertical resolution is not reduced here, so each chroma plane has spec.Height rows.
        var chromaWidth = spec.Width / 2;

        return CreateLayout(
            (PlaneComponent.Luma, spec.Width, spec.Height, 1, spec.Width, lumaStride),
            (firstChroma, chromaWidth, spec.Height, 1, chromaWidth, chromaStride),
            (secondChroma, chromaWidth, spec.Height, 1, chromaWidth, chromaStride));
    }

    private static FrameLayout CreateSemiPlanar444(
        ImageSpec spec,
        PlaneComponent chroma)
    {
        var lumaStride = ResolveStride(spec, spec.Width);
        // Each chroma row holds Width interleaved pairs, so both the stride and the active row are
        // double the luma ones. A luma stride of 1920 gives 3840.
        var chromaStride = checked(lumaStride * 2);
        return CreateLayout(
            (PlaneComponent.Luma, spec.Width, spec.Height, 1, spec.Width, lumaStride),
            (
                chroma,
                spec.Width,
                spec.Height,
                2,
                checked(spec.Width * 2),
                chromaStride));
    }

    /// <summary>
    /// A stride larger than the active row is accepted as row padding, and a smaller one throws,
    /// since rows would overlap.
    /// </summary>
    private static int ResolveStride(ImageSpec spec, int activeRowBytes)
    {
        var stride = spec.RowStrideBytes ?? activeRowBytes;
        if (stride < activeRowBytes)
        {
            throw new ImageSpecValidationException(
                [
                    $"Row stride {stride} is smaller than active row size " +
                    $"{activeRowBytes}."
                ]);
        }

        return stride;
    }

    /// <summary>
    /// An odd luma stride would not split into a whole-byte chroma stride, so it is rejected. A
    /// padded stride of 1000 for width 640 gives 500, which is at least 320 and so passes.
    /// </summary>
    private static int ResolveSubsampledPlanarStride(
        int lumaStride,
        int activeChromaRowBytes)
    {
        if (lumaStride % 2 != 0)
        {
            throw new ImageSpecValidationException(
                ["Planar subsampled YUV requires an even luma stride."]);
        }

        var stride = lumaStride / 2;
        if (stride < activeChromaRowBytes)
        {
            throw new ImageSpecValidationException(
                ["The derived chroma stride is too small."]);
        }

        return stride;
    }

    /// <summary>
    /// Planes are placed in argument order with no gap. Each plane's offset is the sum of earlier
    /// plane sizes, and the final offset is the whole frame size.
    /// </summary>
    private static FrameLayout CreateLayout(
        params (
            PlaneComponent Component,
            int Width,
            int Height,
            int BytesPerPixel,
            int ActiveRowBytes,
            int RowStrideBytes)[] definitions)
    {
        var planes = new List<PlaneLayout>(definitions.Length);
        long offset = 0;
        foreach (var definition in definitions)
        {
            // Size counts stride times height, so padding on every row, the last one included,
            // belongs to the plane. Long arithmetic with checked keeps large frames from wrapping.
            var planeSize = checked(
                (long)definition.RowStrideBytes * definition.Height);
            planes.Add(new PlaneLayout(
                definition.Component,
                definition.Width,
                definition.Height,
                definition.BytesPerPixel,
                definition.ActiveRowBytes,
                definition.RowStrideBytes,
                offset,
                planeSize));
            offset = checked(offset + planeSize);
        }

        return new FrameLayout(planes, offset);
    }
}

/// <summary>
/// Carries every collected rule message, joined by newlines for Message and kept separately in
/// Errors.
/// </summary>
public sealed class ImageSpecValidationException(
    IEnumerable<string> errors)
    : ArgumentException(string.Join(Environment.NewLine, errors))
{
    public IReadOnlyList<string> Errors { get; } = errors.ToArray();
}
