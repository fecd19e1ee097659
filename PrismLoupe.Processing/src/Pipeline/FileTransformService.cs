/*
 * Builds a new raw frame file from a validated frame range of a source file, either by running
 * each frame through a layout transformer or by copying frames in one of three repeat orders. Both
 * public methods compute the frame count and total size up front, then pass a write callback to a
 * shared helper. That helper picks the final name from the overwrite policy, runs the callback
 * against a hidden temporary file, and moves the file into place. Input is read one frame at a
 * time through a pooled buffer, and cumulative progress is reported after each frame.
 */
using System.Buffers;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;

namespace PrismLoupe.Processing.Pipeline;

public sealed class FileTransformService : IFileTransformService
{
    /// <summary>
    /// The same calculator is handed to the transformer, so output sizes and transformed frames
    /// follow one layout definition.
    /// </summary>
    private readonly IFrameLayoutCalculator _calculator;
    private readonly FrameTransformer _transformer;

    public FileTransformService(IFrameLayoutCalculator calculator)
    {
        _calculator = calculator;
        _transformer = new FrameTransformer(calculator);
    }

    public async Task<TransformResult> TransformAsync(
        FrameTransformRequest request,
        string outputPath,
        OverwritePolicy policy,
        IProgress<OperationProgress>? progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.FrameRange.ValidateAgainst(request.Source.CompleteFrameCount);

        var destination = _calculator.Calculate(request.DestinationSpec);
        long count = request.FrameRange.Count;
        // The checked multiply throws OverflowException rather than wrapping when a huge range
        // meets a large destination frame.
        long outputBytes = checked(count * destination.FrameSizeBytes);

        return await WriteAtomicallyAsync(outputPath, policy, count, outputBytes, async output =>
        {
            await using var input = OpenInput(request.Source.Path);
            // Rent may return a larger array than requested, so every read, write and transform
            // below slices it to exactly one source frame.
            byte[] rented = ArrayPool<byte>.Shared.Rent(ToBufferSize(request.Source.FrameLayout));
            try
            {
                for (long frame = request.FrameRange.StartIndexInclusive; frame < request.FrameRange.EndIndexExclusive; frame++)
                {
                    token.ThrowIfCancellationRequested();
                    // Every frame is located by an absolute offset from the layout, so reads do
                    // not rely on where the previous read left the stream.
                    input.Seek(request.Source.FrameLayout.GetFrameOffset(frame), SeekOrigin.Begin);
                    // ReadExactlyAsync throws EndOfStreamException if the file ends before a whole
                    // frame has been read.
                    await input.ReadExactlyAsync(
                            rented.AsMemory(0, ToBufferSize(request.Source.FrameLayout)), token)
                        .ConfigureAwait(false);

                    var transformed = _transformer.Transform(
                        rented.AsSpan(0, ToBufferSize(request.Source.FrameLayout)),
                        request,
                        token);
                    await output.WriteAsync(transformed, token).ConfigureAwait(false);
                    // Progress counts destination bytes. For example, with a range starting at 10,
                    // frame 12 and a 4096-byte destination frame, it reports 3 * 4096 = 12288 of
                    // outputBytes.
                    progress?.Report(new OperationProgress(
                        "转换帧",
                        checked((frame - request.FrameRange.StartIndexInclusive + 1) * destination.FrameSizeBytes),
                        outputBytes));
                }
            }
            finally
            {
                // The buffer goes back to the pool even when a read fails or the token is
                // cancelled.
                ArrayPool<byte>.Shared.Return(rented);
            }
        }, token).ConfigureAwait(false);
    }

    public async Task<TransformResult> RepeatAsync(
        FrameRepeatRequest request,
        string outputPath,
        OverwritePolicy policy,
        IProgress<OperationProgress>? progress,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.FrameRange.ValidateAgainst(request.Source.CompleteFrameCount);
        if (request.RepeatCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(request.RepeatCount));

        // For example, with a 3-frame range and RepeatCount 4, FirstFrameOnly writes 4 frames and
        // the other modes write 12. This matches the sequence that EnumerateIndices yields.
        long frameCount = request.Mode == FrameRepeatMode.FirstFrameOnly
            ? request.RepeatCount
            : checked(request.FrameRange.Count * request.RepeatCount);
        // Frames are copied without change, so the size uses the source frame size.
        long outputBytes = checked(frameCount * request.Source.FrameLayout.FrameSizeBytes);

        return await WriteAtomicallyAsync(outputPath, policy, frameCount, outputBytes, async output =>
        {
            await using var input = OpenInput(request.Source.Path);
            int bufferSize = ToBufferSize(request.Source.FrameLayout);
            byte[] rented = ArrayPool<byte>.Shared.Rent(bufferSize);
            try
            {
                long written = 0;
                foreach (long sourceIndex in EnumerateIndices(request))
                {
                    token.ThrowIfCancellationRequested();
                    input.Seek(request.Source.FrameLayout.GetFrameOffset(sourceIndex), SeekOrigin.Begin);
                    await input.ReadExactlyAsync(rented.AsMemory(0, bufferSize), token).ConfigureAwait(false);
                    await output.WriteAsync(rented.AsMemory(0, bufferSize), token).ConfigureAwait(false);
                    written++;
                    progress?.Report(new OperationProgress("扩展帧", checked(written * bufferSize), outputBytes));
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(rented);
            }
        }, token).ConfigureAwait(false);
    }

    private static async Task<TransformResult> WriteAtomicallyAsync(
        string outputPath,
        OverwritePolicy policy,
        long frameCount,
        long outputBytes,
        Func<FileStream, Task> body,
        CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        string full = Path.GetFullPath(outputPath);
        // A null destination means the Skip policy hit an existing file. Nothing is written, and
        // the result reports zero bytes and frames with the skipped flag set.
        string? destination = ResolveDestination(full, policy);
        if (destination is null)
            return new TransformResult(full, 0, 0, true);

        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        string parent = Path.GetDirectoryName(destination)!;
        // The temporary file sits beside the destination. The leading dot and GUID keep its name
        // apart from real outputs and from concurrent runs.
        string temporary = Path.Combine(parent, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        try
        {
            token.ThrowIfCancellationRequested();
            // CreateNew makes a name collision fail instead of truncating another file.
            // WriteThrough asks the OS to push writes through its cache.
            await using (var output = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1024 * 1024,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await body(output).ConfigureAwait(false);
                // The flush and the closing of the stream both happen before the move, so the
                // moved file is complete.
                await output.FlushAsync(token).ConfigureAwait(false);
            }

            // Overwriting is allowed only under Overwrite. Under the rename policy, a file that
            // appeared at the chosen name after the check makes Move throw.
            File.Move(temporary, destination, policy == OverwritePolicy.Overwrite);
            return new TransformResult(destination, outputBytes, frameCount, false);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. This cleanup therefore
            // only removes leftovers from failures or cancellation.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    private static FileStream OpenInput(string path)
        => new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1024 * 1024,
            FileOptions.Asynchronous | FileOptions.RandomAccess);

    private static int ToBufferSize(FrameLayout layout)
    {
        // Arrays and spans use int indexes, so a frame must fit in one int-sized buffer.
        if (layout.FrameSizeBytes > int.MaxValue)
            throw new NotSupportedException("A frame larger than 2 GiB cannot be materialized.");
        return (int)layout.FrameSizeBytes;
    }

    /// <summary>
    /// Yields the source frame index for each output frame. For range [2,4) with RepeatCount 2:
    /// FirstFrameOnly gives 2,2; EachFrame gives 2,2,3,3; and the final loop gives 2,3,2,3.
    /// </summary>
    private static IEnumerable<long> EnumerateIndices(FrameRepeatRequest request)
    {
        if (request.Mode == FrameRepeatMode.FirstFrameOnly)
        {
            for (int repeat = 0; repeat < request.RepeatCount; repeat++)
                yield return request.FrameRange.StartIndexInclusive;
            yield break;
        }

        if (request.Mode == FrameRepeatMode.EachFrame)
        {
            for (long i = request.FrameRange.StartIndexInclusive; i < request.FrameRange.EndIndexExclusive; i++)
            {
                for (int repeat = 0; repeat < request.RepeatCount; repeat++)
                    yield return i;
            }
            yield break;
        }

        // Any mode other than the two handled above falls through to repeating the whole range in
        // order.
        for (int repeat = 0; repeat < request.RepeatCount; repeat++)
        {
            for (long i = request.FrameRange.StartIndexInclusive; i < request.FrameRange.EndIndexExclusive; i++)
                yield return i;
        }
    }

    private static string? ResolveDestination(string path, OverwritePolicy policy)
    {
        // A missing file, or the Overwrite policy, keeps the requested path.
        if (!File.Exists(path) || policy == OverwritePolicy.Overwrite)
            return path;
        if (policy == OverwritePolicy.Skip)
            return null;

        string directory = Path.GetDirectoryName(path)!;
        string stem = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        // Tries numbered names in turn: "clip.raw" becomes "clip (1).raw", then "clip (2).raw",
        // and so on, until one does not exist.
        for (int i = 1; i < int.MaxValue; i++)
        {
            string candidate = Path.Combine(directory, $"{stem} ({i}){extension}");
            if (!File.Exists(candidate))
                return candidate;
        }
        throw new IOException("No available output name.");
    }
}
