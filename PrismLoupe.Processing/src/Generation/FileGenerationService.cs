/*
 * Produces raw test frames and either streams them to a file or returns a scaled preview. A
 * request picks one source: random sample values from a seeded SplitMix64, a one-channel 3840×2160
 * raw picture, a stored or procedurally drawn 3840×2160 scene, or 1280×720 frames decoded by
 * FFmpeg from a looping clip. Render turns each source frame into output bytes: it resamples with
 * ResizeRgb and SourceMap, may perturb the pixels, then writes them into the layout directly or
 * through FrameTransformer. GenerateAsync writes frames in order to a temporary file and renames
 * it only once every frame has been written. PreviewAsync advances a fresh random state by the
 * draws that earlier frames would use, and decoded scene pixels are kept in one shared cache
 * entry.
 */
using System.Buffers;
using System.Buffers.Binary;
using PrismLoupe.Core.Generation;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;
using PrismLoupe.Processing.Pipeline;
using PrismLoupe.Processing.Numeric;
using PrismLoupe.Core.Analysis;
using PrismLoupe.Processing.Analysis;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

namespace PrismLoupe.Processing.Generation;

public sealed class FileGenerationService(IFrameLayoutCalculator layoutCalculator) : IFileGenerationService
{
    /// <summary>
    /// Size of each decoded clip frame; a clip frame holds 1280×720×3 = 2,764,800 RGB bytes.
    /// </summary>
    private const int ClipWidth = 1280;
    private const int ClipHeight = 720;
    /// <summary>
    /// Clip frames in one loop; DecodeClipAsync multiplies the frame index modulo this by 40 ms to get the
    /// seek position, so the seek wraps after 3 s.
    /// </summary>
    private const int ClipLoopFrames = 75;
    private const int SceneWidth = 3840;
    private const int SceneHeight = 2160;
    /// <summary>
    /// 3840×2160 = 8,294,400 bytes, one byte per pixel. Render treats a source of exactly this
    /// length as one-channel, and the stored RGB scene file must be three times this length.
    /// </summary>
    private const long SceneRawBytes = SceneWidth * SceneHeight;
    private readonly IFrameLayoutCalculator _layoutCalculator = layoutCalculator;
    /// <summary>
    /// One-entry cache of decoded scene pixels. The field is volatile and each update replaces the
    /// whole record, so a reader sees the path, time and pixels of a single entry together.
    /// </summary>
    private volatile SceneCache? _sceneCache;

    /// <summary>
    /// Total bytes the output file will hold: frame size times frame count. The checked multiply
    /// throws OverflowException instead of wrapping to a negative or small size.
    /// </summary>
    public long EstimateOutputBytes(GenerationRequest request)
    {
        ValidateRequest(request);
        return checked(_layoutCalculator.Calculate(request.OutputSpec).FrameSizeBytes * request.FrameCount);
    }

    /// <summary>
    /// Renders every frame into one pooled buffer and writes it to a hidden temporary file in the
    /// target folder. The file is moved to the resolved name only after every frame is written and
    /// flushed. The temporary file is removed on any failure or cancellation. The returned seed is
    /// the one actually used, so a run without a seed can be repeated.
    /// </summary>
    public async Task<GenerationResult> GenerateAsync(GenerationRequest request, string outputPath, OverwritePolicy overwritePolicy, IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        ValidateRequest(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        var layout = _layoutCalculator.Calculate(request.OutputSpec);
        // Frames are handled as Span and int-indexed slices, so a frame must fit in an int byte
        // count.
        if (layout.FrameSizeBytes > int.MaxValue) throw new NotSupportedException("A generated frame larger than 2 GiB is not supported.");
        // ResolveTarget returns null only under the Skip policy when the file already exists.
        var output = ResolveTarget(Path.GetFullPath(outputPath), overwritePolicy);
        if (output is null) throw new IOException("Output exists and the selected policy is Skip.");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // The dot prefix and GUID give a unique name in the same directory as the target, so the
        // final File.Move is a rename within one folder.
        var temporaryPath = Path.Combine(Path.GetDirectoryName(output)!, $".{Path.GetFileName(output)}.{Guid.NewGuid():N}.tmp");
        var actualSeed = request.Seed ?? CreateSeed();
        var random = new SplitMix64(actualSeed);
        FileStream? stream = null;
        byte[]? frame = null;
        var source = await GenerateInputAsync(request, cancellationToken).ConfigureAwait(false);
        // The pool may return a larger array, so every use below slices it to exactly
        // FrameSizeBytes.
        frame = ArrayPool<byte>.Shared.Rent(checked((int)layout.FrameSizeBytes));
        var outputBytes = EstimateOutputBytes(request);
        try
        {
        cancellationToken.ThrowIfCancellationRequested();
        // CreateNew makes opening fail rather than reuse an existing file of the same name;
        // WriteThrough asks the OS to write through its cache on each write.
        stream = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough);
        // Errors are held here so the stream is disposed before they are rethrown; the finally
        // block can then delete the temporary file, which an open handle could block.
        Exception? firstError = null;
        try
        {
            if (request.IsClip)
                await DecodeClipAsync(request, 0, request.FrameCount, async clip =>
                {
                    for (long frameIndex = 0; frameIndex < request.FrameCount; frameIndex++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Reads exactly one 1280×720 RGB frame into the reused source buffer; a
                        // short stream throws EndOfStreamException instead of rendering a partial
                        // frame.
                        if (clip is not null) await clip.ReadExactlyAsync(source.AsMemory(), cancellationToken).ConfigureAwait(false);
                        var target = frame.AsSpan(0, checked((int)layout.FrameSizeBytes));
                        // A static scene is rendered once at frame 0, and later iterations rewrite
                        // the buffer unchanged. Render clears the frame first, so skipping it is
                        // what keeps frame 0's pixels. Numeric output, any frame variation other
                        // than Repeat, and every clip frame are rendered anew each time.
                        if (clip is not null || frameIndex == 0 || request.Mode == GenerationMode.UniformRandom || request.FrameMode != FrameVariation.Repeat)
                        {
                            Render(target, request, request.OutputSpec, layout, source, random, frameIndex, cancellationToken);
                        }
                        await stream.WriteAsync(frame.AsMemory(0, target.Length), cancellationToken).ConfigureAwait(false);
                        // Progress counts bytes written so far against the full estimate. For
                        // example, after frame 2 of 4-MiB frames it reports 12 MiB.
                        progress?.Report(new OperationProgress("生成文件", checked((frameIndex + 1) * (long)layout.FrameSizeBytes), outputBytes));
                    }
                }, cancellationToken).ConfigureAwait(false);
            else
                for (long frameIndex = 0; frameIndex < request.FrameCount; frameIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var target = frame.AsSpan(0, checked((int)layout.FrameSizeBytes));
                    // Same static-frame rule as the clip loop; the pooled buffer keeps frame 0
                    // between iterations.
                    if (frameIndex == 0 || request.Mode == GenerationMode.UniformRandom || request.FrameMode != FrameVariation.Repeat)
                        Render(target, request, request.OutputSpec, layout, source, random, frameIndex, cancellationToken);
                    await stream.WriteAsync(frame.AsMemory(0, target.Length), cancellationToken).ConfigureAwait(false);
                    progress?.Report(new OperationProgress("生成文件", checked((frameIndex + 1) * (long)layout.FrameSizeBytes), outputBytes));
                }
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            firstError = exception;
        }
        if (stream is not null) await stream.DisposeAsync().ConfigureAwait(false);
        // Rethrows with the original stack trace, after the stream has been closed.
        if (firstError is not null) ExceptionDispatchInfo.Capture(firstError).Throw();
        // The move may replace an existing file only under the Overwrite policy. For the other
        // policies ResolveTarget has already chosen a name that did not exist, and a plain move
        // throws if that name has appeared since.
        File.Move(temporaryPath, output, overwritePolicy == OverwritePolicy.Overwrite);
        return new GenerationResult(output, outputBytes, actualSeed, []);
        }
        finally
        {
            if (frame is not null) ArrayPool<byte>.Shared.Return(frame);
            // After a successful move the temporary name no longer exists, so this only deletes
            // the file after a failure.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Renders one frame at thumbnail size and converts it to a preview image. The random state is
    /// advanced so the frame matches the draws GenerateAsync would make at that index, given the
    /// same seed. An unseeded request previews with seed 0, while GenerateAsync draws a fresh seed.
    /// </summary>
    public async Task<PreviewFrame> PreviewAsync(GenerationRequest request, CancellationToken token, long frameIndex = 0)
    {
        ValidateRequest(request);
        if (frameIndex < 0 || frameIndex >= request.FrameCount) throw new ArgumentOutOfRangeException(nameof(frameIndex));
        var outputSpec = request.OutputSpec;
        _ = _layoutCalculator.Calculate(outputSpec); // validates the complete output layout.
        // Fits the output into a 960×540 box without upscaling. For example, 1921×1080 gives scale
        // 960/1921 ≈ 0.4997, which rounds to 960×540, and 640×480 keeps scale 1.
        var scale = Math.Min(1.0, Math.Min(960.0 / outputSpec.Width, 540.0 / outputSpec.Height));
        var width = Math.Max(1, (int)Math.Round(outputSpec.Width * scale));
        var height = Math.Max(1, (int)Math.Round(outputSpec.Height * scale));
        // Formats from Nv12 onward in the enum's declared order get an even
        // width, for example 961 becomes 960. The height is rounded down to even only when the
        // full height is even, so an odd full height keeps its parity.
        if (outputSpec.PixelFormat >= PixelFormatId.Nv12) { width = Math.Max(2, width & ~1); if (outputSpec.Height % 2 == 0) height = Math.Max(2, height & ~1); }
        // Clearing RowStrideBytes lets the calculator choose the default row stride for the
        // smaller width.
        var thumbnailSpec = outputSpec with { Width = width, Height = height, RowStrideBytes = null };
        var layout = _layoutCalculator.Calculate(thumbnailSpec);
        var source = await GenerateInputAsync(request, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        var frame = new byte[layout.FrameSizeBytes];
        var random = new SplitMix64(request.Seed ?? 0);
        if (request.IsClip)
            await DecodeClipAsync(request, frameIndex, 1, async clip =>
            {
                await clip!.ReadExactlyAsync(source.AsMemory(), token).ConfigureAwait(false);
            }, token).ConfigureAwait(false);
        else if (request.Mode == GenerationMode.UniformRandom)
        {
            // Counts the random draws in one full-size frame. For 8-bit storage that is one per
            // active byte, and for 16-bit storage one per sample, which matches how RenderNumeric
            // draws. For example, a 100×10 10-bit GrayU16 frame has 2,000 active bytes and 1,000 draws.
            // Skip receives frameIndex times this count.
            var samplesPerFrame = _layoutCalculator.Calculate(outputSpec).Planes.Sum(plane => (long)plane.ActiveRowBytes * plane.HeightSamples) / (outputSpec.StorageBitDepth / 8);
            random.Skip((ulong)(frameIndex * samplesPerFrame));
        }
        else if (request.FrameMode == FrameVariation.Repeat)
            frameIndex = 0;
        else if (request.FrameMode == FrameVariation.LightNoise && frameIndex > 0)
            random.Skip((ulong)(frameIndex - 1) * (ulong)outputSpec.Width * (ulong)outputSpec.Height);
        Render(frame, request, thumbnailSpec, layout, source, random, frameIndex, token);
        token.ThrowIfCancellationRequested();
        // The preview is decoded with BT.709 coefficients and full range, whatever the output
        // format.
        return new PreviewRenderer(_layoutCalculator).Render(frame, thumbnailSpec, ColorMatrix.Bt709, ColorRange.Full);
    }

    private static void ValidateRequest(GenerationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.FrameCount <= 0) throw new ArgumentOutOfRangeException(nameof(request.FrameCount), "帧数至少为 1。");
        // A dynamic scene with more than one frame shifts by PixelsPerFrame each frame, so the
        // shift must be positive. Clips, numeric output and single frames are exempt.
        if (request.FrameCount > 1 && !request.IsClip && request.Mode != GenerationMode.UniformRandom && request.FrameMode == FrameVariation.ScrollRight && request.PixelsPerFrame <= 0)
        { throw new ArgumentOutOfRangeException(nameof(request.PixelsPerFrame), "每帧位移须大于 0。"); }
    }

    /// <summary>
    /// Cache key is the resolved file path plus its UTC last write time; Pixels are the decoded
    /// 3840×2160 RGB bytes.
    /// </summary>
    private sealed record SceneCache(string Path, DateTime Modified, byte[] Pixels);

    private static string SceneDirectory(GenerationRequest request)
    {
        // Scenes live in a subfolder named after the lowercase category, under SceneRootPath or
        // assets/scenes beside the application.
        return Path.Combine(request.SceneRootPath ?? Path.Combine(AppContext.BaseDirectory, "assets", "scenes"), request.SceneCategory.ToString().ToLowerInvariant());
    }

    private async Task<byte[]?> GenerateInputAsync(GenerationRequest request, CancellationToken cancellationToken)
    {
        // Numeric mode needs no picture and gets null. File mode loads the one-channel raw
        // picture. Clip mode gets an empty 1280×720×3 buffer that the decoder fills per frame.
        // Scene mode gets the stored scene, or null when none exists, and Render then draws one.
        return request.Mode == GenerationMode.UniformRandom ? null : request.Mode == GenerationMode.DefaultImage ? await ReadFileInputAsync(request.DefaultImagePath, cancellationToken).ConfigureAwait(false) : request.IsClip ? new byte[ClipWidth * ClipHeight * 3] : await ReadSceneAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Looks for scene.jpg first, then the category's 3840×2160 RGB raw file. It returns cached
    /// pixels when the same file has not changed, and otherwise decodes or reads it and replaces
    /// the cache.
    /// </summary>
    private async Task<byte[]?> ReadSceneAsync(GenerationRequest request, CancellationToken cancellationToken)
    {
        var category = request.SceneCategory;
        var name = category.ToString().ToLowerInvariant();
        var sceneDirectory = SceneDirectory(request);
        var jpeg = Path.Combine(sceneDirectory, "scene.jpg");
        var isJpeg = File.Exists(jpeg);
        var raw = isJpeg ? jpeg : Path.Combine(sceneDirectory, name + "_3840x2160_rgb24.raw");
        if (!File.Exists(raw))
        {
            // Crowd has no procedural fallback, so a missing file is an error; other categories
            // return null and are drawn by CreateScene.
            if (request.SceneCategory == SceneCategory.Crowd) throw new SceneResourceMissingException("找不到内置人群素材。");
            return null;
        }
        var info = new FileInfo(raw);
        // Only the raw file is length-checked, because a JPEG's size says nothing about its pixel
        // count; it must hold 3840×2160×3 bytes.
        if (!isJpeg && info.Length != SceneRawBytes * 3) throw new InvalidDataException($"内置场景 {name} 的数据长度不正确。");
        var cache = _sceneCache;
        if (cache?.Path == raw && cache.Modified == info.LastWriteTimeUtc) return cache.Pixels;
        var fullPixels = isJpeg ? new byte[checked(SceneWidth * SceneHeight * 3)] : await File.ReadAllBytesAsync(raw, cancellationToken).ConfigureAwait(false);
        // FFmpeg scales the JPEG to 3840×2160 and pipes one rgb24 frame to stdout. The callback
        // reads exactly that many bytes, so a short output throws.
        if (isJpeg) await Ffmpeg.RunAsync(["-i", raw, "-s", $"{SceneWidth}x{SceneHeight}", "-frames:v", "1", "-pix_fmt", "rgb24", "-f", "rawvideo", "pipe:1"], true, async output =>
        {
            await output!.ReadExactlyAsync(fullPixels.AsMemory(), cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        _sceneCache = new(raw, info.LastWriteTimeUtc, fullPixels);
        return fullPixels;
    }

    /// <summary>
    /// Fills one frame of the given spec. Numeric mode draws samples directly. For other modes the
    /// source picture (or a drawn scene) is resampled to spec's size, shifted for dynamic mode and
    /// perturbed for noise mode. It is then written as gray into the layout, copied as-is for plain
    /// Rgb24, or converted by FrameTransformer.
    /// </summary>
    private void Render(Span<byte> frame, GenerationRequest request, ImageSpec spec, FrameLayout layout, byte[]? source, SplitMix64 random, long frameIndex, CancellationToken cancellationToken)
    {
        // Clearing zeroes stride padding and any area a fitted picture leaves uncovered.
        frame.Clear();
        if (request.Mode == GenerationMode.UniformRandom)
        {
            RenderNumeric(frame, request with { OutputSpec = spec }, layout, random);
            return;
        }
        var generated = source is null;
        // Without a stored scene a new one is drawn each call from the shared random state, so
        // drawn scenes differ between rendered frames.
        source ??= CreateScene(request.SceneCategory, random, frameIndex);
        // Only CreateScene output and the raw file input have exactly 3840×2160 bytes, so they are
        // one-channel. JPEG, raw RGB scenes and clip frames all have three channels.
        var sourceChannels = source.Length == SceneRawBytes ? 1 : 3;
        var destinationWidth = request.OutputSpec.Width;
        // Horizontal shift in output pixels, wrapped to the output width. For example, with width
        // 1920 and 8 pixels per frame, frame 300 gives 300×8 = 2400, which wraps to 480.
        var offset = !request.IsClip && request.FrameMode == FrameVariation.ScrollRight ? (int)(frameIndex % destinationWidth * request.PixelsPerFrame % destinationWidth) : 0;
        // The source's own size is 1280×720 for clips and 3840×2160 otherwise; spec's size is the
        // size to fill, which is smaller for previews.
        var resized = ResizeRgb(source, spec.Width, spec.Height, request.OutputSpec, request.FitMode, sourceChannels, offset, request.IsClip ? ClipWidth : SceneWidth, request.IsClip ? ClipHeight : SceneHeight);
        if (!request.IsClip && !generated && frameIndex > 0 && request.FrameMode == FrameVariation.LightNoise)
        {
            // ResizeRgb can return the source array itself, which may be the cached scene.
            // Perturbing it in place would alter the cache and every later frame.
            if (resized == source) resized = (byte[])resized.Clone();
            Perturb(resized, spec, request.OutputSpec, sourceChannels, random, frameIndex, cancellationToken);
        }
        if (sourceChannels == 1)
        {
            RenderGray(frame, request with { OutputSpec = spec }, layout, resized);
            return;
        }
        // Plain Rgb24 with default stride and no stretch has exactly the resized byte layout, so
        // the bytes are copied straight in.
        if (spec.PixelFormat == PixelFormatId.Rgb24 && spec.RowStrideBytes is null && !request.AutoStretchRange)
        {
            resized.CopyTo(frame); return;
        }
        // Describes the resized pixels as one 8-bit RGB frame so the frame transformer can convert
        // them to the output format.
        var image = new ImageSpec { Width = spec.Width, Height = spec.Height, PixelFormat = PixelFormatId.Rgb24, StorageBitDepth = 8, EffectiveBitDepth = 8 };
        var sourceFile = _layoutCalculator.CalculateFileSource(request.SceneCategory.ToString(), resized.Length, image);
        // The conversion kind follows the enum's declared order: gray formats take RGB-to-gray,
        // RGB formats (before Nv12) an RGB layout change, and YUV formats RGB-to-YUV.
        var operation = new FrameTransformRequest { Source = sourceFile, FrameRange = new(0, 1), DestinationSpec = spec, AutoStretch = request.AutoStretchRange, Kind = spec.PixelFormat <= PixelFormatId.GrayS32 ? FrameTransformKind.RgbToGray : spec.PixelFormat < PixelFormatId.Nv12 ? FrameTransformKind.RgbLayout : FrameTransformKind.RgbToYuv };
        var transformer = new FrameTransformer(_layoutCalculator);
        transformer.Transform(resized, operation, cancellationToken).CopyTo(frame);
    }

    /// <summary>
    /// Adds a small signed offset to every pixel, clamped to 0..255. The offset is a per-frame bias
    /// frameIndex % 9 − 4 (−4 to 4; frame 10 gives −3) plus a random value between −2 and 2.
    /// </summary>
    private static void Perturb(byte[] pixels, ImageSpec source, ImageSpec destination, int channels, SplitMix64 random, long frameIndex, CancellationToken token)
    {
        var sign = (int)(frameIndex % 9) - 4;
        var scaled = source.Width != destination.Width || source.Height != destination.Height;
        long position = 0;
        for (var y = 0; y < source.Height; y++)
        {
            token.ThrowIfCancellationRequested();
            // Row start, in full-size pixel indices, of the output row this preview row samples.
            var destinationY = (long)y * destination.Height / source.Height * destination.Width;
            for (var x = 0; x < source.Width; x++)
            {
                if (scaled)
                {
                    var destinationX = destinationY + (long)x * destination.Width / source.Width;
                    // At preview size each thumbnail pixel samples one full-size pixel. The draws
                    // for the skipped pixels in between are skipped so this pixel gets the value
                    // a full-size run would draw for it.
                    random.Skip((ulong)(destinationX - position)); position = destinationX + 1;
                }
                var delta = sign + (int)random.NextInt64Range(-2, 2);
                var offset = (y * source.Width + x) * channels;
                for (var channel = offset; channel < offset + channels; channel++) pixels[channel] = (byte)Math.Clamp(pixels[channel] + delta, 0, 255);
            }
        }
    }

    /// <summary>
    /// Fills only the active bytes of each row with random values; stride padding stays zero from
    /// the earlier clear. GrayU16 and GrayS16 formats draw one value per sample within the format's
    /// range. All other formats draw one byte at a time, whatever their channel or sample
    /// structure.
    /// </summary>
    private static void RenderNumeric(Span<byte> frame, GenerationRequest request, FrameLayout layout, SplitMix64 random)
    {
        var spec = request.OutputSpec;
        if (spec.PixelFormat is PixelFormatId.GrayU16 or PixelFormatId.GrayS16)
        {
            // NumericRange defaults to the format's full range and rejects bounds outside it.
            var range = NumericRange(spec, request.MinimumValue, request.MaximumValue);
            var plane = layout.Planes[0];
            for (var row = 0; row < plane.HeightSamples; row++)
            {
                var active = frame.Slice(checked((int)(plane.OffsetBytes + (long)row * plane.RowStrideBytes)), plane.ActiveRowBytes);
                for (var column = 0; column < plane.WidthSamples; column++) WriteNumeric(active, column * plane.BytesPerSample, random.NextInt64Range(range.minimum, range.maximum), spec);
            }
            return;
        }
        long minimum, maximum;
        if (spec.PixelFormat != PixelFormatId.GrayS8)
        { minimum = request.MinimumValue ?? 0; maximum = request.MaximumValue ?? 255; }
        else
            (minimum, maximum) = NumericRange(spec, request.MinimumValue, request.MaximumValue);
        if (minimum < (spec.PixelFormat == PixelFormatId.GrayS8 ? -128 : 0) || maximum > 255 || minimum > maximum) throw new ArgumentOutOfRangeException(nameof(request), "Random range is invalid for the selected format.");
        foreach (var plane in layout.Planes)
            for (var row = 0; row < plane.HeightSamples; row++)
            {
                var bytes = frame.Slice(checked((int)(plane.OffsetBytes + (long)row * plane.RowStrideBytes)), plane.ActiveRowBytes);
                // A GrayS8 draw such as −5 is cast to byte 251, its two's-complement form.
                for (var offset = 0; offset < bytes.Length; offset++) bytes[offset] = (byte)random.NextInt64Range(minimum, maximum);
            }
    }

    /// <summary>
    /// Writes a one-channel picture into the output layout. Gray formats are scaled to the sample
    /// range. RGB-style formats get the gray value in every colour channel with alpha at 255.
    /// Planar RGB gets the gray plane in each plane, and other formats get it in the first plane
    /// with 128 in the rest.
    /// </summary>
    private static void RenderGray(Span<byte> frame, GenerationRequest request, FrameLayout layout, byte[] pixels)
    {
        // Gray formats stretch inside WriteGray through their lookup table; later formats in the
        // enum order are stretched here on the bytes themselves.
        if (request.AutoStretchRange && request.OutputSpec.PixelFormat > PixelFormatId.GrayS16) pixels = StretchContrast(pixels);
        var spec = request.OutputSpec;
        switch (spec.PixelFormat)
        {
            case PixelFormatId.GrayU8 or PixelFormatId.GrayS8 or PixelFormatId.GrayU16 or PixelFormatId.GrayS16:
                WriteGray(frame, pixels, spec, layout.Planes[0], request.AutoStretchRange);
                return;
            case PixelFormatId.Rgb24 or PixelFormatId.Bgr24:
                // Alpha index −1 means no channel is set to 255; all three channels get the gray
                // value, so RGB and BGR order makes no difference.
                WriteInterleaved(frame, pixels, layout.Planes[0], 3, -1);
                return;
            case PixelFormatId.Argb32:
                WriteInterleaved(frame, pixels, layout.Planes[0], 4, 0);
                return;
            case PixelFormatId.Rgba32:
                WriteInterleaved(frame, pixels, layout.Planes[0], 4, 3);
                return;
            case PixelFormatId.Bgra32:
                WriteInterleaved(frame, pixels, layout.Planes[0], 4, 3);
                return;
            case PixelFormatId.Abgr32:
                WriteInterleaved(frame, pixels, layout.Planes[0], 4, 0);
                return;
            case PixelFormatId.Rgb24Planar or PixelFormatId.Bgr24Planar:
                foreach (var plane in layout.Planes) CopyPlane(frame, pixels, plane);
                break;
            default:
                CopyPlane(frame, pixels, layout.Planes[0]);
                foreach (var plane in layout.Planes.Skip(1)) FillPlane(frame, plane, 128);
                break;
        }
    }

    private static void WriteGray(Span<byte> frame, byte[] pixels, ImageSpec spec, PlaneLayout plane, bool autoStretch)
    {
        // Output range of the gray format, into which the 0..255 input or its stretched span is
        // mapped.
        var (minimum, maximum) = NumericPixelCodec.Range(spec);
        int low = 0, high = 255;
        if (autoStretch)
        {
            low = pixels.Min(); high = pixels.Max();
            // A flat picture would give a zero-width input span, so it falls back to the full
            // 0..255 input range.
            if (low == high) { low = 0; high = 255; }
        }
        // One precomputed output value per possible input byte, so each pixel costs a table lookup
        // instead of a scale call.
        Span<long> lookup = stackalloc long[256];
        for (var value = 0; value < lookup.Length; value++) lookup[value] = NumericPixelCodec.Scale(value, low, high, minimum, maximum);
        for (var y = 0; y < spec.Height; y++)
        {
            var row = frame.Slice(checked((int)(plane.OffsetBytes + (long)y * plane.RowStrideBytes)), plane.ActiveRowBytes);
            for (var x = 0; x < spec.Width; x++) WriteNumeric(row, x * plane.BytesPerSample, lookup[pixels[y * spec.Width + x]], spec);
        }
    }

    /// <summary>
    /// Stores one sample. The value is masked to EffectiveBitDepth bits, moved to the high bits
    /// when aligned most-significant, then written as 1, 2 or 4 bytes in the spec's byte order.
    /// Example: −3 in 10-bit becomes 0x3FD (1021); MSB-aligned in 16-bit storage it is shifted by 6
    /// to 0xFF40.
    /// </summary>
    private static void WriteNumeric(Span<byte> frame, int offset, long value, ImageSpec spec)
    {
        // A 64-bit shift would wrap, so 64 bits uses an all-ones mask directly.
        var mask = unchecked((ulong)(spec.EffectiveBitDepth == 64 ? -1L : (1L << spec.EffectiveBitDepth) - 1));
        var raw = unchecked((ulong)value) & mask;
        if (spec.BitAlignment == BitAlignment.MsbAligned) raw <<= spec.StorageBitDepth - spec.EffectiveBitDepth;
        if (spec.StorageBitDepth == 8) frame[offset] = (byte)raw;
        else if (spec.StorageBitDepth == 16)
        {
            if (spec.ByteOrder == ByteOrder.LittleEndian) BinaryPrimitives.WriteUInt16LittleEndian(frame[offset..], (ushort)raw);
            else BinaryPrimitives.WriteUInt16BigEndian(frame[offset..], (ushort)raw);
        }
        else if (spec.ByteOrder == ByteOrder.LittleEndian) BinaryPrimitives.WriteUInt32LittleEndian(frame[offset..], (uint)raw);
        else BinaryPrimitives.WriteUInt32BigEndian(frame[offset..], (uint)raw);
    }

    /// <summary>
    /// Signed formats default to −2^(n−1)..2^(n−1)−1 and unsigned ones to 0..2^n−1 for n effective
    /// bits; for example, a 10-bit GrayS16 allows −512..511 and a 12-bit GrayU16 allows 0..4095. Explicit bounds
    /// must lie inside these limits and be ordered.
    /// </summary>
    private static (long minimum, long maximum) NumericRange(ImageSpec spec, long? minimum, long? maximum)
    {
        var signed = spec.PixelFormat is PixelFormatId.GrayS8 or PixelFormatId.GrayS16;
        var minDefault = signed ? -(1L << (spec.EffectiveBitDepth - 1)) : 0;
        var maxDefault = signed ? (1L << (spec.EffectiveBitDepth - 1)) - 1 : (1L << spec.EffectiveBitDepth) - 1;
        var low = minimum ?? minDefault; var high = maximum ?? maxDefault;
        if (low < minDefault || high > maxDefault || low > high) throw new ArgumentOutOfRangeException(nameof(minimum));
        return (low, high);
    }

    private static void WriteInterleaved(Span<byte> frame, byte[] pixels, PlaneLayout layout, int channels, int alphaChannel)
    {
        for (var row = 0; row < layout.HeightSamples; row++)
        {
            var bytes = frame.Slice(checked((int)(layout.OffsetBytes + (long)row * layout.RowStrideBytes)), layout.ActiveRowBytes);
            for (var column = 0; column < layout.WidthSamples; column++)
            {
                // The gray buffer is indexed with WidthSamples as its row length, so the plane
                // width must equal the picture width.
                var value = pixels[row * layout.WidthSamples + column];
                for (var channel = 0; channel < channels; channel++) bytes[column * channels + channel] = channel == alphaChannel ? (byte)255 : value;
            }
        }
    }

    /// <summary>
    /// Copies WidthSamples bytes per row, one byte per sample, from the tightly packed picture into
    /// each strided row.
    /// </summary>
    private static void CopyPlane(Span<byte> frame, byte[] pixels, PlaneLayout layout)
    { for (var row = 0; row < layout.HeightSamples; row++) pixels.AsSpan(row * layout.WidthSamples, layout.WidthSamples).CopyTo(frame.Slice(checked((int)(layout.OffsetBytes + (long)row * layout.RowStrideBytes)), layout.WidthSamples)); }

    /// <summary>
    /// Sets every active byte of each row to one value, leaving stride padding untouched.
    /// </summary>
    private static void FillPlane(Span<byte> frame, PlaneLayout layout, byte value)
    { for (var row = 0; row < layout.HeightSamples; row++) frame.Slice(checked((int)(layout.OffsetBytes + (long)row * layout.RowStrideBytes)), layout.ActiveRowBytes).Fill(value); }

    /// <summary>
    /// Builds a width×height picture (the size being filled) from a source of
    /// sourceWidth×sourceHeight pixels. It uses nearest-sample lookup tables laid out as if the
    /// target were destination's size. Pixels the fit leaves empty stay zero. The source array
    /// itself is returned when no resampling or shift is needed.
    /// </summary>
    private static byte[] ResizeRgb(byte[] source, int width, int height, ImageSpec destination, ImageFitMode fitMode, int channels, int horizontalOffset, int sourceWidth, int sourceHeight)
    {
        if (horizontalOffset == 0 && width == sourceWidth && height == sourceHeight && width == destination.Width && height == destination.Height) return source;
        var resized = new byte[checked(width * height * channels)];
        var horizontalRatio = (double)destination.Width / sourceWidth; var verticalRatio = (double)destination.Height / sourceHeight;
        // Letterbox uses the smaller scale so the whole source fits inside; any mode other than Letterbox
        // takes the larger, which is used by the fill branch in SourceMap.
        var ratio = fitMode == ImageFitMode.Letterbox ? Math.Min(horizontalRatio, verticalRatio) : Math.Max(horizontalRatio, verticalRatio);
        var xMap = SourceMap(width, destination.Width, sourceWidth, horizontalOffset, fitMode, ratio);
        var yMap = SourceMap(height, destination.Height, sourceHeight, 0, fitMode, ratio);
        for (var y = 0; y < height; y++)
        {
            if (yMap[y] < 0) continue;
            var sourceRow = yMap[y] * sourceWidth;
            for (var x = 0; x < width; x++)
            {
                if (xMap[x] < 0) continue;
                var fromOffset = (sourceRow + xMap[x]) * channels;
                var toOffset = (y * width + x) * channels;
                resized[toOffset] = source[fromOffset];
                if (channels == 3) { resized[toOffset + 1] = source[fromOffset + 1]; resized[toOffset + 2] = source[fromOffset + 2]; }
            }
        }
        return resized;
    }

    /// <summary>
    /// Linearly stretches the byte range to 0..255. For example, with low 40 and high 200, the
    /// value 120 becomes (80×255)/160 = 127. A flat picture, or one already spanning 0..255, is
    /// returned unchanged.
    /// </summary>
    private static byte[] StretchContrast(byte[] pixels)
    {
        byte low = 255, high = 0;
        foreach (var value in pixels) { if (value < low) low = value; if (value > high) high = value; }
        if (high <= low || low == 0 && high == 255) return pixels;
        var stretched = new byte[pixels.Length];
        var span = high - low;
        for (var index = 0; index < pixels.Length; index++) stretched[index] = (byte)((pixels[index] - low) * 255 / span);
        return stretched;
    }

    /// <summary>
    /// Maps each of length target positions to a source index, or −1 where Letterbox leaves it empty.
    /// Positions are first scaled to destinationExtent coordinates and shifted left by offset with
    /// wrap-around. Tile repeats the source and Stretch scales it to the full extent. Other modes
    /// centre the scaled source; for example, width 1920 in CenterCrop gives scale 0.889, so the scaled
    /// source is 3413 wide, start is −746, and position 0 reads source column 839.
    /// </summary>
    private static int[] SourceMap(int length, int destinationExtent, int sourceExtent, int offset, ImageFitMode fitMode, double ratio)
    {
        var result = new int[length]; var scaledExtent = Math.Max(1L, (long)Math.Round(sourceExtent * ratio)); var start = (destinationExtent - scaledExtent) / 2;
        for (var index = 0; index < length; index++)
        {
            // Render keeps offset below destinationExtent, so adding the extent once is enough to
            // wrap a negative position.
            var d = (long)index * destinationExtent / length - offset; if (d < 0) d += destinationExtent;
            result[index] = fitMode switch { ImageFitMode.Tile => (int)(d % sourceExtent), ImageFitMode.Stretch => (int)(d * sourceExtent / destinationExtent), ImageFitMode.Letterbox when d < start || d >= start + scaledExtent => -1, _ => Math.Clamp((int)((d - start) / ratio), 0, sourceExtent - 1) };
        }
        return result;
    }

    /// <summary>
    /// Draws a one-channel 3840×2160 scene. It starts from a dark vertical gradient, from 10 at the
    /// top to 33 at the bottom row, and adds category shapes whose layout depends on the random
    /// state and the frame index.
    /// </summary>
    private static byte[] CreateScene(SceneCategory category, SplitMix64 random, long frameIndex)
    {
        var frame = new byte[SceneRawBytes];
        for (var y = 0; y < SceneHeight; y++)
        {
            var value = (byte)Math.Clamp(10 + y * 24 / SceneHeight, 0, 255);
            frame.AsSpan(y * SceneWidth, SceneWidth).Fill(value);
        }
        if (category == SceneCategory.City) DrawCity(frame, random, frameIndex);
        else if (category == SceneCategory.Galaxy) DrawGalaxy(frame, random, frameIndex);
        else DrawObjects(frame, random, frameIndex);
        return frame;
    }

    private static void DrawCity(byte[] frame, SplitMix64 random, long frameIndex)
    {
        // Buildings stand side by side from x 0 with random gaps. Each top lies 80..520 rows above
        // row 1188, and each body reaches the bottom edge.
        var roadTop = 1188; var x = 0;
        while (x < SceneWidth)
        {
            var width = (int)random.NextInt64Range(120, 300); var top = roadTop - (int)random.NextInt64Range(80, 520); var body = (byte)random.NextInt64Range(30, 82);
            DrawRect(frame, x, top, Math.Min(width, SceneWidth - x), SceneHeight - top, body);
            for (var windowY = top + 35; windowY < SceneHeight - 30; windowY += 54)
                for (var wx = x + 24; wx < x + width - 20; wx += 42)
                    if ((wx + windowY + frameIndex) % 4 != 0) DrawRect(frame, wx, windowY, 14, 20, (byte)random.NextInt64Range(150, 238));
            x += width + (int)random.NextInt64Range(12, 36);
        }
    }

    private static void DrawGalaxy(byte[] frame, SplitMix64 random, long frameIndex)
    {
        // 4200 random specks; specks brighter than 225 get a radius-2 disc.
        for (var i = 0; i < 4200; i++)
        {
            var x = (int)random.NextInt64Range(0, SceneWidth - 1); var y = (int)random.NextInt64Range(0, SceneHeight - 1); var value = (byte)random.NextInt64Range(95, 255);
            frame[y * SceneWidth + x] = value;
            if (value > 225) DrawEllipse(frame, x, y, 2, value);
        }
        // The burst centre swings around (1920, 1080) by up to ±90 horizontally and ±55 vertically
        // as the frame index advances.
        var phase = frameIndex * 0.045; var cx = 1920 + (int)(Math.Sin(phase) * 90); var cy = 1080 + (int)(Math.Cos(phase * .7) * 55);
        for (var burst = 0; burst < 3; burst++)
            for (var particle = 0; particle < 1800; particle++)
            {
                // Three spiral arms 120° apart; the radius grows from 18 to about 953 over 1800
                // particles. Cosine is stretched by 1.55 and sine by 0.62 to flatten the spiral.
                var radius = 18 + particle * .52; var angle = burst * Math.PI * 2 / 3 + particle * .012 + phase;
                var x = cx + (int)(Math.Cos(angle) * radius * 1.55); var y = cy + (int)(Math.Sin(angle) * radius * .62);
                var dx = (int)random.NextInt64Range(-22, 22); var dy = (int)random.NextInt64Range(-14, 14);
                // Brightness falls with particle index plus 0..28 jitter, clamped to 45..255.
                var color = (byte)Math.Clamp(230 - particle / 12 + random.NextInt64Range(0, 28), 45, 255);
                DrawEllipse(frame, x + dx, y + dy, particle < 450 ? 5 : 3, color);
            }
        DrawEllipse(frame, cx, cy, 72, 245);
    }

    private static void DrawObjects(byte[] frame, SplitMix64 random, long frameIndex)
    {
        for (var i = 0; i < 34; i++)
        {
            var x = (int)random.NextInt64Range(60, 3580); var y = (int)random.NextInt64Range(80, 1900);
            var height = (int)random.NextInt64Range(55, 250); var shade = (byte)random.NextInt64Range(70, 245);
            // Frame parity flips each shape between a disc and a rectangle.
            if ((i + frameIndex) % 2 == 0) DrawEllipse(frame, x + height / 2, y + height / 2, height / 2, shade);
            else DrawRect(frame, x, y, height, Math.Max(36, height * 2 / 3), shade);
        }
    }

    /// <summary>
    /// Clips the rectangle to the 3840×2160 scene, so shapes partly off-screen draw only their
    /// visible part.
    /// </summary>
    private static void DrawRect(byte[] frame, int left, int top, int width, int height, byte value)
    {
        var x0 = Math.Clamp(left, 0, SceneWidth); var y0 = Math.Clamp(top, 0, SceneHeight);
        var x1 = Math.Clamp(left + width, 0, SceneWidth); var y1 = Math.Clamp(top + height, 0, SceneHeight);
        for (var y = y0; y < y1; y++) frame.AsSpan(y * SceneWidth + x0, x1 - x0).Fill(value);
    }

    /// <summary>
    /// Draws a filled disc row by row; each row's half-width comes from the circle equation, and
    /// rows and columns are clipped to the scene.
    /// </summary>
    private static void DrawEllipse(byte[] frame, int centerX, int centerY, int radius, byte value)
    {
        var top = Math.Max(0, centerY - radius); var bottom = Math.Min(SceneHeight - 1, centerY + radius);
        var radiusSquared = radius * radius;
        for (var y = top; y <= bottom; y++)
        {
            var dy = y - centerY; var half = (int)Math.Sqrt(Math.Max(0, radiusSquared - dy * dy));
            var left = Math.Max(0, centerX - half); var right = Math.Min(SceneWidth - 1, centerX + half);
            if (right >= left) frame.AsSpan(y * SceneWidth + left, right - left + 1).Fill(value);
        }
    }

    /// <summary>
    /// Loads the user's picture, which must be exactly 3840×2160 bytes of one-channel 8-bit data;
    /// any other length is rejected before reading.
    /// </summary>
    private static async Task<byte[]> ReadFileInputAsync(string? path, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("找不到 RAW 素材。", path);
        var info = new FileInfo(path); if (info.Length != SceneRawBytes) throw new InvalidDataException($"RAW 素材须为 3840×2160 U8C1，共  {SceneRawBytes:N0} 字节。实际为 {info.Length:N0} 字节。");
        var buffer = new byte[checked((int)SceneRawBytes)]; await using var stream = File.OpenRead(path); await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false); return buffer;
    }

    private static Task DecodeClipAsync(GenerationRequest request, long firstFrame, long frameCount, Func<Stream, Task> handler, CancellationToken cancellationToken)
    {
        // The walking clip is found in the category's scene folder, named walk.mp4.
        var path = Path.Combine(SceneDirectory(request), "walk.mp4");
        if (!File.Exists(path)) throw new SceneResourceMissingException("找不到内置行人视频。");
        // Loops the clip forever and seeks by 40 ms per frame. For example, first frame 80 gives
        // 80 % 75 = 5 and a seek of 200 ms. FFmpeg emits frameCount raw 1280×720 rgb24 frames to
        // stdout with no audio, and the handler reads them.
        return Ffmpeg.RunAsync(["-stream_loop", "-1", "-ss", $"{firstFrame % ClipLoopFrames * 40}ms", "-i", path, "-an", "-s", $"{ClipWidth}x{ClipHeight}", "-frames:v", frameCount.ToString(), "-fps_mode", "passthrough", "-pix_fmt", "rgb24", "-f", "rawvideo", "pipe:1"], true, handler, cancellationToken);
    }

    /// <summary>
    /// Returns the path unchanged if it is free or the policy is Overwrite, and null under Skip.
    /// Any other policy gets the first free numbered name, such as clip.raw becoming clip (1).raw,
    /// then clip (2).raw.
    /// </summary>
    private static string? ResolveTarget(string path, OverwritePolicy policy)
    {
        if (!File.Exists(path)) return path;
        if (policy == OverwritePolicy.Skip) return null;
        if (policy == OverwritePolicy.Overwrite) return path;
        var directory = Path.GetDirectoryName(path)!; var stem = Path.GetFileNameWithoutExtension(path); var extension = Path.GetExtension(path);
        for (var number = 1; number < int.MaxValue; number++) { var candidate = Path.Combine(directory, $"{stem} ({number}){extension}"); if (!File.Exists(candidate)) return candidate; }
        throw new IOException();
    }

    /// <summary>
    /// Draws a seed from 8 bytes of the system's cryptographic random generator, read as a
    /// little-endian ulong.
    /// </summary>
    private static ulong CreateSeed()
    {
        Span<byte> bytes = stackalloc byte[sizeof(ulong)];
        RandomNumberGenerator.Fill(bytes);
        return BinaryPrimitives.ReadUInt64LittleEndian(bytes);
    }
}
