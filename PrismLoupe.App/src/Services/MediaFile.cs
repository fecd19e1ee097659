/*
 * Turns an image, an H.264/H.265 elementary stream or a raw pixel file into a FileSource of
 * complete frames. It also writes frames back out as raw data, a still image or a re-encoded
 * stream. Opening detects the kind from the file header and falls back to the extension. Encoded
 * inputs are decoded on the thread pool into a temporary raw file, using WPF decoders for pictures
 * and an ffmpeg PPM pipe for video, and the decoded spec replaces the caller's raw spec. The
 * instance owns that temporary file and deletes it on Dispose. Saving has the caller write raw
 * frames first, then renders or repacks them and encodes into a hidden temp file in the target
 * folder before moving it into place.
 */
using System.Buffers.Binary;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;
using PrismLoupe.Processing;
using PrismLoupe.Processing.Analysis;
using PrismLoupe.Processing.Numeric;

namespace PrismLoupe.App.Services;

public sealed class MediaFile : IDisposable
{
    public const string Filter = "所有文件|*.*|图像与视频|*.png;*.jpg;*.jpeg;*.pg;*.bmp;*.h264;*.264;*.avc;*.h265;*.265;*.hevc;*.raw;*.yuv;*.rgb;*.bin;*.dat";
    internal enum InputKind { Raw, Image, Avc, Hevc }
    internal static InputKind DetectInput(string path)
    {
        // Only the first 32 bytes are inspected. ReadAtLeast with throwOnEndOfStream false returns
        // however many bytes a short file has, so every check below guards on bytes.Length.
        Span<byte> header = stackalloc byte[32];
        // A one-byte buffer size turns off read-ahead buffering, and ReadWrite sharing lets the
        // file be probed while another process has it open for writing.
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        var bytes = header[..input.ReadAtLeast(header, header.Length, false)];

        // PNG's eight-byte signature.
        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4e && bytes[3] == 0x47
            && bytes[4] == 0x0d && bytes[5] == 0x0a && bytes[6] == 0x1a && bytes[7] == 0x0a)
            return InputKind.Image;
        // JPEG start-of-image marker followed by the next marker's 0xFF.
        if (bytes.Length >= 3 && bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff)
            return InputKind.Image;
        // "BM" alone is not enough: the DIB header size at offset 14 must be one of the listed BMP
        // header sizes, so a raw dump that happens to start with those two letters stays Raw.
        if (bytes.Length >= 2 && bytes[0] == (byte)'B' && bytes[1] == (byte)'M' && bytes.Length >= 18
            && BitConverter.ToUInt32(bytes[14..]) is 12 or 40 or 52 or 56 or 108 or 124)
            return InputKind.Image;
        // Annex B start code, with the four-byte form tried first; start becomes the offset of the
        // first NAL header, or 0 when there is no start code.
        var start = bytes.Length >= 4 && bytes[..4].SequenceEqual(new byte[] { 0, 0, 0, 1 }) ? 4
            : bytes.Length >= 3 && bytes[..3].SequenceEqual(new byte[] { 0, 0, 1 }) ? 3 : 0;
        if (start > 0 && bytes.Length >= start + 4)
        {
            // H.264 NAL header of a sequence parameter set (type 7) with nal_ref_idc 1, 2 or 3;
            // for example 0x67 is 0 11 00111.
            if (bytes[start] is 0x27 or 0x47 or 0x67) return InputKind.Avc;
            // H.265 two-byte header of a VPS (0x40 0x01, type 32) or an SPS (0x42 0x01, type 33)
            // with layer 0 and nuh_temporal_id_plus1 of 1.
            if (bytes[start] is 0x40 or 0x42 && bytes[start + 1] == 1) return InputKind.Hevc;
        }
        // Without a recognised header only the extension decides. A video extension picks AVC or
        // HEVC, and anything else, including a .png lacking its signature, is treated as Raw.
        return IsVideo(path) ? IsAvc(path) ? InputKind.Avc : InputKind.Hevc : InputKind.Raw;
    }

    public static bool IsVideo(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".h264" or ".264" or ".avc" or ".h265" or ".265" or ".hevc";
    /// <summary>
    /// Extensions that WriteAsync encodes rather than writing raw frames.
    /// </summary>
    public static bool IsEncoded(string path) =>
        IsVideo(path) || Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".pg" or ".bmp";
    /// <summary>
    /// True when frames come from a temporary decode rather than from the opened file.
    /// </summary>
    public bool IsDecoded => Source.Path != OriginalPath;
    public string OriginalPath { get; }
    public FileSource Source { get; }

    private MediaFile(string original, string raw, ImageSpec spec, IFrameLayoutCalculator calculator)
    {
        OriginalPath = original;
        // Frame counts come from the raw file's byte length, so this must run only after decoding
        // has finished writing it.
        Source = calculator.CalculateFileSource(raw, new FileInfo(raw).Length, spec);
        // A file shorter than one frame cannot be described by the spec; the message quotes how
        // many bytes one frame needs.
        if (Source.CompleteFrameCount == 0)
            throw new InvalidDataException($"文件不足一帧，请检查规格（需要 {Source.FrameLayout.FrameSizeBytes:N0} 字节）。");
    }

    public static async Task<MediaFile> OpenAsync(
        string path, ImageSpec rawSpec, IFrameLayoutCalculator calculator, CancellationToken token)
    {
        // Header sniffing is synchronous file I/O, so it runs on the thread pool.
        var kind = await Task.Run(() => DetectInput(path), token).ConfigureAwait(false);
        return await OpenAsync(path, rawSpec, calculator, kind, token).ConfigureAwait(false);
    }

    internal static async Task<MediaFile> OpenAsync(
        string path, ImageSpec rawSpec, IFrameLayoutCalculator calculator, InputKind kind, CancellationToken token)
    {
        // Raw files are read in place with the caller's spec; nothing is copied, and Dispose
        // deletes nothing.
        if (kind == InputKind.Raw) return new(path, path, rawSpec, calculator);
        // GetTempFileName creates an empty file, which the decoders then overwrite.
        var temp = Path.GetTempFileName();
        try
        {
            var spec = kind is InputKind.Avc or InputKind.Hevc
                ? await Task.Run(() => DecodeVideoAsync(path, temp, kind, token), token).ConfigureAwait(false)
                : await Task.Run(() => DecodeImage(path, temp), token).ConfigureAwait(false);
            // A cancellation that arrives after decoding still aborts here.
            token.ThrowIfCancellationRequested();
            // If the constructor rejects the decoded data, the catch below deletes the temp file
            // before rethrowing, as it does for any decode failure or cancellation.
            return new(path, temp, spec, calculator);
        }
        catch { File.Delete(temp); throw; }
    }

    public void Dispose()
    {
        // Only a decoded temp file is deleted. An IOException, such as the file still being open,
        // is ignored; other exceptions propagate.
        if (Source.Path != OriginalPath)
            try { File.Delete(Source.Path); } catch (IOException) { }
    }

    private static ImageSpec DecodeImage(string path, string temp)
    {
        var (spec, bytes) = ReadImage(path);
        File.WriteAllBytes(temp, bytes);
        return spec;
    }
    /// <summary>
    /// Returns tightly packed pixels of the first frame. forDisplay only decides whether Gray8 is
    /// kept.
    /// </summary>
    internal static (ImageSpec Spec, byte[] Bytes) ReadImage(string path, bool forDisplay = false)
    {
        using var stream = File.OpenRead(path);
        // OnLoad copies the pixel data during decoding, so the stream can close when this method
        // returns.
        BitmapSource source = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        var gray16 = source.Format == PixelFormats.Gray16;
        // With forDisplay, 8-bit grey is converted to Bgra32 like every other format except
        // Gray16.
        var gray8 = !forDisplay && source.Format == PixelFormats.Gray8;
        if (!gray16 && !gray8 && source.Format != PixelFormats.Bgra32)
            source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        // Rows are packed without padding. For example, a 100×50 Gray16 image gives a stride of
        // 200 and 10,000 bytes. checked turns oversized dimensions into an OverflowException.
        var stride = checked(source.PixelWidth * (source.Format.BitsPerPixel / 8));
        var bytes = new byte[checked(stride * source.PixelHeight)];
        source.CopyPixels(bytes, stride, 0);
        var spec = new ImageSpec
        {
            Width = source.PixelWidth,
            Height = source.PixelHeight,
            PixelFormat = gray16 ? PixelFormatId.GrayU16 : gray8 ? PixelFormatId.GrayU8 : PixelFormatId.Bgra32,
            StorageBitDepth = gray16 ? 16 : 8,
            EffectiveBitDepth = gray16 ? 16 : 8
        };
        return (spec, bytes);
    }

    private static bool IsAvc(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".264" or ".h264" or ".avc";

    private static async Task<ImageSpec> DecodeVideoAsync(string path, string temp, InputKind kind, CancellationToken token)
    {
        ImageSpec? spec = null;
        var format = kind == InputKind.Avc ? "h264" : "hevc";
        await using var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
        // ffmpeg is told the input format explicitly. It keeps every decoded frame's timing with
        // passthrough, converts frames to 8-bit RGB and writes each one as a PPM image to standard
        // output for the callback to parse.
        await Ffmpeg.RunAsync(["-f", format, "-i", Path.GetFullPath(path), "-fps_mode", "passthrough", "-pix_fmt", "rgb24", "-c:v", "ppm",
            "-f", "image2pipe", "pipe:1"], true, async pipe =>
        {
            using var input = new BufferedStream(pipe, 65536);
            // spec is fixed by the first frame. frame is allocated once and reused for every later
            // frame.
            var frame = (byte[]?)null; var width = 0; var height = 0;
            // ReadLineAsync returns null only at a clean end of stream between frames, which ends
            // the loop.
            while (await ReadLineAsync(input, token) is { } magic)
            {
                var dimensions = (await ReadLineAsync(input, token) ?? "").Split(' ');
                // Each frame must start with exactly three lines: "P6", "width height" and a
                // maximum value of 255. Any other layout, including comment lines or several
                // fields on one line, is rejected.
                if (magic != "P6" || dimensions.Length != 2 || !int.TryParse(dimensions[0], out width)
                    || !int.TryParse(dimensions[1], out height) || width <= 0 || height <= 0
                    || await ReadLineAsync(input, token) != "255") throw new InvalidDataException("无效的视频帧头。");
                spec ??= new ImageSpec { Width = width, Height = height, PixelFormat = PixelFormatId.Rgb24,
                    StorageBitDepth = 8, EffectiveBitDepth = 8 };
                // Every frame must match the first frame's size, because the raw file has one
                // fixed layout.
                if (width != spec.Width || height != spec.Height) throw new InvalidDataException("暂不支持中途切换分辨率的码流。");
                // Three bytes per RGB pixel; for example, 1920×1080 gives 6,220,800 bytes per
                // frame.
                frame ??= new byte[checked(width * height * 3)];
                // ReadExactlyAsync throws if the final frame is truncated.
                await input.ReadExactlyAsync(frame, token);
                await output.WriteAsync(frame, token);
            }
        }, token).ConfigureAwait(false);
        // A stream that produced no frame leaves spec null.
        return spec ?? throw new InvalidDataException("未解码出有效帧。");
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the newline is taken from the pixel data that
    /// follows; the BufferedStream keeps this cheap. The newline is dropped, but a carriage return
    /// would stay in the line.
    /// </summary>
    private static async Task<string?> ReadLineAsync(Stream input, CancellationToken token)
    {
        var line = new byte[64]; var length = 0;
        while (length < line.Length)
        {
            if (await input.ReadAsync(line.AsMemory(length, 1), token) == 0)
                return length == 0 ? null : throw new EndOfStreamException();
            if (line[length] == '\n') return System.Text.Encoding.ASCII.GetString(line, 0, length);
            length++;
        }
        // More than 64 bytes without a newline cannot be a header line.
        throw new InvalidDataException("视频帧头过长。");
    }

    /// <summary>
    /// writeRaw writes the frames as raw data to the path it is given and returns the path it
    /// wrote. For non-encoded extensions that result is returned directly. Otherwise the frames go
    /// to a temp file, which is encoded and then deleted even when encoding fails.
    /// </summary>
    public static async Task<string> WriteAsync(string path, ImageSpec spec, long count,
        OverwritePolicy policy, Func<string, Task<string>> writeRaw, CancellationToken token)
    {
        if (!IsEncoded(path)) return await writeRaw(path).ConfigureAwait(false);
        // Still images need exactly one frame, and count is checked before any data is written.
        if (!IsVideo(path) && count != 1) throw new InvalidOperationException("静态图片只支持单帧，请调整帧范围。");
        var temp = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.raw");
        // The path returned by writeRaw, not temp, is what gets encoded.
        try { return await EncodeAsync(await writeRaw(temp).ConfigureAwait(false), spec, path, policy, token).ConfigureAwait(false); }
        finally { File.Delete(temp); }
    }

    private static async Task<string> EncodeAsync(string raw, ImageSpec spec, string path, OverwritePolicy policy, CancellationToken token)
    {
        var final = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(final)!;
        Directory.CreateDirectory(directory);
        // Rename tries "name (1).ext", "name (2).ext" and so on, always built from the requested
        // name. For example, with a.png and a (1).png present, it saves a (2).png.
        if (policy == OverwritePolicy.AutoRename)
            for (var i = 1; File.Exists(final); i++)
                final = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(path)} ({i}){Path.GetExtension(path)}");
        // The temp file sits in the destination folder so the final Move stays on one volume. Its
        // leading dot and GUID keep it apart from other files.
        var temp = Path.Combine(directory, $".{Guid.NewGuid():N}.tmp");
        try
        {
            // checked throws if one frame exceeds the int range, because whole frames are read
            // into one byte array.
            var calculator = new FrameLayoutCalculator(); var frameBytes = checked((int)calculator.Calculate(spec).FrameSizeBytes);
            // The raw input must hold a non-zero whole number of frames; for example, 24,883,200
            // bytes with 8,294,400-byte frames is three frames.
            await using var input = File.OpenRead(raw); if (input.Length == 0 || input.Length % frameBytes != 0) throw new InvalidDataException("原始帧长度不正确。");
            var frame = new byte[frameBytes];
            // Every frame except the two PNG grey paths below is saved as the renderer's BGRA
            // output.
            var renderer = new PreviewRenderer(calculator);
            if (IsVideo(path))
            {
                var avc = IsAvc(path);
                // 4:2:0 chroma needs an even width and height, so odd sizes fall back to 4:4:4.
                var format = spec.Width % 2 == 0 && spec.Height % 2 == 0 ? "yuv420p" : "yuv444p";
                // ffmpeg reads BGRA frames from standard input at a fixed 25 fps and writes a bare
                // H.264 or H.265 stream using x264 or x265 at CRF 18.
                await Ffmpeg.RunAsync(["-f", "rawvideo", "-pixel_format", "bgra", "-video_size", $"{spec.Width}x{spec.Height}",
                    "-framerate", "25", "-i", "pipe:0", "-c:v", avc ? "libx264" : "libx265", "-preset", "fast",
                    "-crf", "18", "-pix_fmt", format, "-f", avc ? "h264" : "hevc", temp], false, async pipe =>
                {
                    // The length is a multiple of the frame size, so each read fills exactly one
                    // frame.
                    while (input.Position < input.Length)
                    {
                        await input.ReadExactlyAsync(frame, token);
                        await pipe.WriteAsync(renderer.Render(frame, spec).Bgra32, token);
                    }
                }, token).ConfigureAwait(false);
            }
            else
            {
                if (input.Length != frameBytes) throw new InvalidOperationException("静态图片只能保存一帧，请选择单帧范围。");
                await input.ReadExactlyAsync(frame, token).ConfigureAwait(false);
                await Task.Run(() =>
                {
                    var extension = Path.GetExtension(path).ToLowerInvariant();
                    // .jpg, .jpeg, .pg and any other extension that reaches here get JPEG at
                    // quality 95.
                    BitmapEncoder encoder = extension switch
                    {
                        ".png" => new PngBitmapEncoder(), ".bmp" => new BmpBitmapEncoder(), _ => new JpegBitmapEncoder { QualityLevel = 95 }
                    };
                    // 原始 16 位若按 BGRA 编码会被截成 8 位；静态 PNG 保存直接使用整数像素。
                    BitmapSource bitmap;
                    // Unbayered 8-bit grey goes into PNG unchanged, using the spec's row stride
                    // when one is set.
                    if (encoder is PngBitmapEncoder && spec.PixelFormat == PixelFormatId.GrayU8 && spec.Bayer == BayerPattern.None)
                        bitmap = BitmapSource.Create(spec.Width, spec.Height, 96, 96, PixelFormats.Gray8, null,
                            frame, spec.RowStrideBytes ?? spec.Width);
                    else if (encoder is PngBitmapEncoder && spec.PixelFormat == PixelFormatId.GrayU16 && spec.Bayer == BayerPattern.None)
                    {
                        // Each sample is decoded according to the spec, passed through Scale from
                        // 0..Max to 0..65535 and written back little-endian in place, overwriting
                        // frame, before becoming a Gray16 bitmap.
                        var maximum = NumericPixelCodec.Range(spec).Maximum;
                        for (var i = 0; i < frame.Length; i += 2)
                            BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(i),
                                (ushort)NumericPixelCodec.Scale(NumericPixelCodec.Decode(frame.AsSpan(i), spec), 0, maximum, 0, 65535));
                        bitmap = BitmapSource.Create(spec.Width, spec.Height, 96, 96, PixelFormats.Gray16, null,
                            frame, spec.RowStrideBytes ?? spec.Width * 2);
                    }
                    else bitmap = BitmapSource.Create(spec.Width, spec.Height, 96, 96, PixelFormats.Bgra32, null,
                        renderer.Render(frame, spec).Bgra32, spec.Width * 4);
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using var output = new FileStream(temp, FileMode.CreateNew);
                    encoder.Save(output);
                }, token).ConfigureAwait(false);
            }
            // A late cancellation leaves the destination untouched. The finally removes the temp
            // file, and File.Delete does nothing when Move has already taken it.
            token.ThrowIfCancellationRequested();
            // Only Overwrite lets Move replace an existing file; under any other policy an
            // existing destination makes Move throw.
            File.Move(temp, final, policy == OverwritePolicy.Overwrite);
            return final;
        }
        finally { File.Delete(temp); }
    }
}
