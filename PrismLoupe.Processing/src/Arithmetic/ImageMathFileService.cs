/*
 * Builds a new raw frame file by reading the same frame index from each input file, combining the
 * frames through ImageMathProcessor and writing each result in order to one output stream. Both
 * public operations first require inputs with an equal image spec and frame size, check the frame
 * range against each input, then pass a per-frame loop to WriteOutputAsync. WriteOutputAsync picks
 * the target path from the overwrite policy, has the loop write to a temporary file beside the
 * target, and moves that file into place only after the loop and flush succeed. Progress reports
 * bytes done against range.Count times the frame size.
 */
using System.Buffers;
using System.Runtime.ExceptionServices;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;

namespace PrismLoupe.Processing.Arithmetic;
public sealed class ImageMathFileService : IImageMathFileService
{
    private readonly ImageMathProcessor _processor;
    public ImageMathFileService(IFrameLayoutCalculator calculator) => _processor = new(calculator);
    public async Task<TransformResult> MeanAsync(IReadOnlyList<FileSource> sources, FrameRange range, IReadOnlyList<double> weights, IntegerRoundingMode rounding, string outputPath, OverwritePolicy policy, IProgress<OperationProgress>? progress, CancellationToken token)
    {
        // A null list throws, and so does a count outside 1 to 16.
        ArgumentNullException.ThrowIfNull(sources); if (sources.Count is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(sources));
        EnsureCompatible(sources);
        foreach (var source in sources) range.ValidateAgainst(source.CompleteFrameCount);
        // The checked multiply throws on overflow instead of wrapping; for example, 10 frames of 4
        // MiB give 41,943,040 bytes.
        var spec = sources[0].ImageSpec; int frameBytes = FrameBytes(sources[0]); long total = checked(range.Count * frameBytes);
        return await WriteOutputAsync(outputPath, policy, range.Count, total, async output =>
        {
            // Any exception is held in failure until the pooled buffers are returned and the
            // streams disposed, then rethrown with its original stack trace.
            var streams = new List<FileStream>(); var buffers = new List<byte[]>(); Exception? failure = null;
            try
            {
                // If cancellation or an open fails partway through, the streams and buffers
                // already added are still released by the finally block.
                foreach (var source in sources) { token.ThrowIfCancellationRequested(); streams.Add(Open(source.Path)); buffers.Add(ArrayPool<byte>.Shared.Rent(frameBytes)); }
                // These views wrap the same pooled arrays, so each refill in the loop is seen
                // through them without building them again; the slice hides the extra length the
                // pool may hand back.
                var memories = buffers.Select(b => new ReadOnlyMemory<byte>(b, 0, frameBytes)).ToArray();
                for (long i = range.StartIndexInclusive; i < range.EndIndexExclusive; i++)
                {
                    token.ThrowIfCancellationRequested();
                    for (int k = 0; k < sources.Count; k++)
                    { streams[k].Seek(sources[k].FrameLayout.GetFrameOffset(i), SeekOrigin.Begin); await streams[k].ReadExactlyAsync(buffers[k].AsMemory(0, frameBytes), token).ConfigureAwait(false); }
                    var mean = _processor.Mean(memories, spec, weights, rounding); await output.WriteAsync(mean, token).ConfigureAwait(false);
                    // Progress counts frames done from the range start: with start 5 and i = 7,
                    // three frames give 3 × frameBytes.
                    progress?.Report(new OperationProgress("多图均值", checked((i - range.StartIndexInclusive + 1) * frameBytes), total));
                }
            }
            catch (Exception ex) { failure = ex; }
            finally { foreach (var buffer in buffers) ArrayPool<byte>.Shared.Return(buffer); foreach (var stream in streams) await stream.DisposeAsync().ConfigureAwait(false); }
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        }, token).ConfigureAwait(false);
    }
    public async Task<TransformResult> ArithmeticAsync(FileSource first, FileSource second, FrameRange range, ImageArithmeticKind kind, OverflowPolicy overflow, string outputPath, OverwritePolicy policy, IProgress<OperationProgress>? progress, CancellationToken token)
    {
        // EnsureCompatible checks the pair, so first.ImageSpec can stand for both inputs below.
        EnsureCompatible(new[] { first, second }); range.ValidateAgainst(first.CompleteFrameCount); range.ValidateAgainst(second.CompleteFrameCount);
        int frameBytes = FrameBytes(first); long total = checked(range.Count * frameBytes);
        return await WriteOutputAsync(outputPath, policy, range.Count, total, async output =>
        {
            await using var left = Open(first.Path); await using var right = Open(second.Path);
            var leftBuffer = ArrayPool<byte>.Shared.Rent(frameBytes); var rightBuffer = ArrayPool<byte>.Shared.Rent(frameBytes);
            try
            {
                for (long i = range.StartIndexInclusive; i < range.EndIndexExclusive; i++)
                {
                    token.ThrowIfCancellationRequested(); left.Seek(first.FrameLayout.GetFrameOffset(i), SeekOrigin.Begin); right.Seek(second.FrameLayout.GetFrameOffset(i), SeekOrigin.Begin);
                    await left.ReadExactlyAsync(leftBuffer.AsMemory(0, frameBytes), token).ConfigureAwait(false); await right.ReadExactlyAsync(rightBuffer.AsMemory(0, frameBytes), token).ConfigureAwait(false);
                    // The spans are cut to frameBytes because rented arrays can be longer than
                    // requested.
                    var result = _processor.Arithmetic(leftBuffer.AsSpan(0, frameBytes), rightBuffer.AsSpan(0, frameBytes), first.ImageSpec, kind, overflow);
                    await output.WriteAsync(result, token).ConfigureAwait(false);
                    progress?.Report(new OperationProgress("图像加减", checked((i - range.StartIndexInclusive + 1) * frameBytes), total));
                }
            }
            finally { ArrayPool<byte>.Shared.Return(leftBuffer); ArrayPool<byte>.Shared.Return(rightBuffer); }
        }, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Sources count as compatible only when every ImageSpec is equal to the first under != and
    /// every frame has the same byte size.
    /// </summary>
    private static void EnsureCompatible(IReadOnlyList<FileSource> sources) { ArgumentNullException.ThrowIfNull(sources); if (sources.Count == 0) throw new ArgumentException("Inputs required."); var first = sources[0].ImageSpec; long size = sources[0].FrameLayout.FrameSizeBytes; if (sources.Any(s => s.ImageSpec != first || s.FrameLayout.FrameSizeBytes != size)) throw new ArgumentException("输入的尺寸、格式、位深、大小端和 stride 必须完全兼容。"); }
    /// <summary>
    /// Frames must fit in an int because buffers are rented and sliced with int lengths.
    /// </summary>
    private static int FrameBytes(FileSource source) { if (source.FrameLayout.FrameSizeBytes > int.MaxValue) throw new NotSupportedException("Frame exceeds 2 GiB."); return (int)source.FrameLayout.FrameSizeBytes; }
    /// <summary>
    /// Random access suits the seek before every frame read; the 1 MiB buffer is shared by all
    /// reads on the stream.
    /// </summary>
    private static FileStream Open(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.RandomAccess | FileOptions.Asynchronous);
    private static async Task<TransformResult> WriteOutputAsync(string path, OverwritePolicy policy, long frameCount, long totalBytes, Func<FileStream, Task> writer, CancellationToken token)
    {
        string fullPath = Path.GetFullPath(path);
        // Skip touches nothing and reports zero bytes and frames with the skipped flag set.
        if (File.Exists(fullPath) && policy == OverwritePolicy.Skip) return new TransformResult(fullPath, 0L, 0L, true);
        string target = fullPath;
        if (File.Exists(target) && policy == OverwritePolicy.AutoRename)
        {
            string directory = Path.GetDirectoryName(target)!; string name = Path.GetFileNameWithoutExtension(target); string extension = Path.GetExtension(target);
            // For an existing "out.raw" this tries "out (1).raw", then "out (2).raw", until a name
            // is free.
            for (int n = 1; ; n++)
            {
                string candidate = Path.Combine(directory, $"{name} ({n}){extension}");
                if (!File.Exists(candidate)) { target = candidate; break; }
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The temporary name gets a fresh GUID so parallel runs cannot collide, and it sits in the
        // target's directory so the final move stays there.
        string temp = Path.Combine(Path.GetDirectoryName(target)!, $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp");
        // The finally deletes the temporary file after failure or cancellation; after a successful
        // move it no longer exists.
        try
        {
            token.ThrowIfCancellationRequested();
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await writer(stream).ConfigureAwait(false);
                await stream.FlushAsync(token).ConfigureAwait(false);
            }
            // Replacing an existing file is allowed only under Overwrite; under any other policy
            // the move throws if a file exists at the target by now.
            File.Move(temp, target, policy == OverwritePolicy.Overwrite);
            return new TransformResult(target, totalBytes, frameCount, false);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
