/*
 * Writes each frame of a range into its own file, either whole (optionally transformed) or as one
 * raw file per sample plane. Files go to a hidden staging folder inside the destination and are
 * moved into place only after every frame succeeds. The staging folder is removed however the
 * method ends.
 */
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;
using PrismLoupe.Processing.Analysis;
using PrismLoupe.Processing.Pipeline;

namespace PrismLoupe.App.Services;

/// <summary>
/// 将单文件中的若干帧拆成普通 Raw 文件（Gray_WxH.raw 等）。暂存目录在全部帧成功后再统一写入目标目录。
/// </summary>
static class FrameSplitter
{
    public static async Task<TransformResult> WriteAsync(FileSource source, FrameRange range, string path, bool separateChannels, FrameTransformRequest? conversion,
        IFrameLayoutCalculator calculator, IProgress<OperationProgress>? progress, CancellationToken token)
    {
        if (MediaFile.IsVideo(path)) throw new InvalidOperationException("请为逐帧输出选择图片或 RAW 文件名。");
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var outputStem = Path.GetFileNameWithoutExtension(path);
        // A bare name such as ".raw" yields an empty stem and is rejected.
        if (string.IsNullOrWhiteSpace(outputStem)) throw new InvalidOperationException("请填写输出文件名。");
        // 分帧输出会按分量追加 Gray_WxH/YUV 后缀；若同时从文件名提取颜色格式/尺寸，分量后缀会混淆。
        var separateStem = System.Text.RegularExpressions.Regex.Replace(
            outputStem, @"(?i)(?<![a-z0-9])(\d{1,6}[x×]\d{1,6}|nv12|nv21|nv16|nv61|i420|yv12|i422|yv16|yuv444spuv|yuv444spvu|yuv444p|yvu444p)(?![a-z0-9])", "").Trim('_', '-');
        var extension = Path.GetExtension(path);
        // With no extension, e.g. "frames", the outputs become "frames_000001.raw" and so on.
        if (extension.Length == 0) extension = ".raw";
        var stage = Path.Combine(directory, ".prism-" + Guid.NewGuid().ToString("N"));
        var transformer = new FrameTransformer(calculator);
        var channels = SamplePlane.List(source.FrameLayout);
        var written = 0L;
        Directory.CreateDirectory(stage);
        try
        {
            await using var stream = File.OpenRead(source.Path);
            // One buffer is reused for every frame. The checked cast throws for frames larger than
            // int.MaxValue bytes.
            var frame = new byte[checked((int)source.FrameLayout.FrameSizeBytes)];
            // Seeks once to the first frame, and the loop then reads frames back to back.
            // ReadExactlyAsync throws if the file ends mid-frame.
            stream.Position = source.FrameLayout.GetFrameOffset(range.StartIndexInclusive);
            for (var n = range.StartIndexInclusive; n < range.EndIndexExclusive; n++)
            {
                token.ThrowIfCancellationRequested();
                await stream.ReadExactlyAsync(frame, token).ConfigureAwait(false);
                // Numbers are one-based and padded to six digits, so index 0 gives "_000001".
                // Separate mode uses the stripped stem, so "clip_1920x1080_nv12" becomes "clip"
                // once size and format tokens are removed and edge separators are trimmed.
                var name = $"{(separateChannels ? separateStem : outputStem)}_{n + 1:D6}";
                if (separateChannels)
                    foreach (var channel in channels)
                    {
                        var plane = channel.Extract(frame, token);
                        // A Gray plane of 1920x1080 gives "clip_000001_Gray_1920x1080.raw", and
                        // any other plane name gets a trailing "_u8c1".
                        var suffix = channel.Name == "Gray" ? "" : "_u8c1";
                        await File.WriteAllBytesAsync(Path.Combine(stage, $"{name}_{channel.Name}_{channel.Width}x{channel.Height}{suffix}.raw"), plane, token).ConfigureAwait(false);
                        written += plane.Length;
                    }
                else
                {
                    var bytes = conversion is null ? frame : transformer.Transform(frame, conversion, token);
                    var file = Path.Combine(stage, name + extension);
                    // Encoded targets go through MediaFile.WriteAsync, whose callback writes the
                    // converted bytes to the raw path it is given. Without a conversion, the bytes
                    // are written straight to the file whatever its extension.
                    if (conversion is not null && MediaFile.IsEncoded(file)) await MediaFile.WriteAsync(file, conversion.DestinationSpec, 1, OverwritePolicy.Overwrite, async raw =>
                    { await File.WriteAllBytesAsync(raw, bytes, token); return raw; }, token).ConfigureAwait(false);
                    else await File.WriteAllBytesAsync(file, bytes, token).ConfigureAwait(false);
                    // Counts the size on disk, so encoded outputs add their encoded length, while
                    // the plane branch adds plane bytes.
                    var output = new FileInfo(file);
                    written += output.Length;
                }
                // Progress is relative to the range start: for range 10..20, finishing frame 10
                // reports 1 of 10.
                progress?.Report(new("拆分帧", n + 1 - range.StartIndexInclusive, range.Count));
            }
            // A cancel after the last frame still stops before anything reaches the destination.
            token.ThrowIfCancellationRequested();
            Publish(stage, directory, token);
            return new(directory, written, range.Count, false);
        }
        finally
        {
            if (Directory.Exists(stage))
                Directory.Delete(stage, recursive: true);
        }
    }
    /// <summary>
    /// Moves staged files without overwriting. A clash with "a.raw" tries "a (1).raw", then "a
    /// (2).raw" and so on. Moves are tracked so that a failure can put them back.
    /// </summary>
    static void Publish(string stage, string directory, CancellationToken token)
    {
        var moved = new List<(string Source, string Target)>();
        try
        {
            foreach (var file in Directory.GetFiles(stage))
            {
                token.ThrowIfCancellationRequested();
                var target = Path.Combine(directory, Path.GetFileName(file));
                for (var suffix = 1; File.Exists(target) || Directory.Exists(target); suffix++)
                    target = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(file)} ({suffix}){Path.GetExtension(file)}");
                File.Move(file, target);
                moved.Add((file, target));
            }
        }
        catch
        {
            // Returns already moved files to the stage, where the caller's finally deletes them.
            foreach (var item in moved) File.Move(item.Target, item.Source);
            throw;
        }
    }
}
