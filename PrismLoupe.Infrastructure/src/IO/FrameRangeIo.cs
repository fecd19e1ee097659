/*
 * Computes MD5 checksums over byte ranges of a frame file, exports frame ranges to new files, and
 * reads a single frame into pooled memory. Frame requests are checked against CompleteFrameCount
 * and then turned into byte ranges through FrameLayout: the first frame's offset plus count times
 * frame size. Checksums and exports stream through a rented buffer of at least 1 MiB, and they
 * check that the range fits in the file before seeking. Exports write a uniquely named temporary
 * file beside the target and then move it into place. ResolveOutputPath decides for each target
 * whether to write it, skip it or pick a new name.
 */
using System.Buffers;
using System.Security.Cryptography;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.IO;
using PrismLoupe.Core.Operations;

namespace PrismLoupe.Infrastructure.IO;

public sealed class ChecksumService : IChecksumService
{
    /// <summary>
    /// Serves both as the FileStream buffer size and as the minimum size of the pooled read buffer.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    public Task<string> ComputeWholeFileMd5Async(
        string path,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var length = new FileInfo(path).Length;
        // A whole-file checksum is the range [0, length), with the length taken here before the
        // file is opened.
        return ComputeRangeAsync(path, 0, length, progress, cancellationToken);
    }

    public Task<string> ComputeFrameMd5Async(
        FileSource source,
        long frameIndex,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(frameIndex);
        // Only complete frames count, so a trailing partial frame cannot be hashed on its own.
        if (frameIndex >= source.CompleteFrameCount)
        {
            throw new ArgumentOutOfRangeException(nameof(frameIndex));
        }

        return ComputeRangeAsync(
            source.Path,
            source.FrameLayout.GetFrameOffset(frameIndex),
            source.FrameLayout.FrameSizeBytes,
            progress,
            cancellationToken);
    }

    public Task<string> ComputeFrameRangeMd5Async(
        FileSource source,
        FrameRange frameRange,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(frameRange);
        frameRange.ValidateAgainst(source.CompleteFrameCount);
        var offset = source.FrameLayout.GetFrameOffset(frameRange.StartIndexInclusive);
        // checked turns an overflowing product into OverflowException rather than a wrapped
        // length; 10 frames of 4,096 bytes hash 40,960 bytes from the first frame's offset.
        var length = checked(frameRange.Count * source.FrameLayout.FrameSizeBytes);
        return ComputeRangeAsync(source.Path, offset, length, progress, cancellationToken);
    }

    private static async Task<string> ComputeRangeAsync(
        string path,
        long offset,
        long length,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            BufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // A range that ends past the file fails here before any hashing; the zero-read check below
        // covers a file that shrinks after this point.
        if (checked(offset + length) > stream.Length)
        {
            throw new EndOfStreamException("The checksum range extends beyond the source file.");
        }

        stream.Seek(offset, SeekOrigin.Begin);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            long completed = 0;
            while (completed < length)
            {
                // Chunks are capped by what remains: with a 1 MiB buffer, a 2.5 MiB range asks for
                // 1 MiB, 1 MiB, then 0.5 MiB when each read fills its request.
                var requested = (int)Math.Min(buffer.Length, length - completed);
                var read = await stream.ReadAsync(buffer.AsMemory(0, requested), cancellationToken)
                    .ConfigureAwait(false);
                // A zero-byte read means end of file; without this check the loop would spin
                // forever on a truncated source.
                if (read == 0)
                {
                    throw new EndOfStreamException("Source ended before the checksum range was complete.");
                }

                hash.AppendData(buffer, 0, read);
                completed += read;
                // Progress counts bytes of this range, not of the whole file.
                progress?.Report(new OperationProgress("计算 MD5", completed, length));
            }

            // Lowercase hex of the digest; a zero-length range skips the loop and returns the
            // digest of no input.
            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}

public sealed class FrameExporter : IFrameExporter
{
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// Writes the whole frame range as one contiguous file. Under Skip, an existing target is
    /// reported in the second list and nothing is written.
    /// </summary>
    public async Task<ExportResult> ExportCombinedAsync(
        FileSource source,
        FrameRange frameRange,
        string outputPath,
        OverwritePolicy overwritePolicy,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        ValidateSourceAndRange(source, frameRange);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        var requested = Path.GetFullPath(outputPath);
        var directory = Path.GetDirectoryName(requested);
        // A root path has no parent directory, and the temporary file must sit in the target's
        // directory.
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("Output path must have a parent directory.", nameof(outputPath));
        }

        Directory.CreateDirectory(directory);
        // Resolved after the directory exists; under AutoRename an existing out.raw yields out
        // (1).raw.
        var resolvedPath = ResolveOutputPath(requested, overwritePolicy);
        if (resolvedPath is null)
        {
            return new ExportResult(Array.Empty<string>(), new[] { requested });
        }

        var offset = source.FrameLayout.GetFrameOffset(frameRange.StartIndexInclusive);
        var length = checked(frameRange.Count * source.FrameLayout.FrameSizeBytes);
        // The final move may replace a file only under Overwrite; for a new or renamed path it
        // refuses a file that appeared in the meantime.
        await CopyRangeAtomicallyAsync(
                source.Path,
                offset,
                length,
                resolvedPath,
                overwritePolicy == OverwritePolicy.Overwrite,
                progress,
                cancellationToken)
            .ConfigureAwait(false);
        return new ExportResult(new[] { resolvedPath }, Array.Empty<string>());
    }

    public async Task<ExportResult> ExportSeparateAsync(
        FileSource source,
        FrameRange frameRange,
        string outputDirectory,
        string baseFileName,
        string extension,
        OverwritePolicy overwritePolicy,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        ValidateSourceAndRange(source, frameRange);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(baseFileName);
        // "raw" and ".raw" both become ".raw".
        extension = extension.StartsWith('.') ? extension : "." + extension;
        var fullDirectory = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(fullDirectory);
        var outputs = new List<string>();
        var skipped = new List<string>();
        // The total includes frames that end up skipped, so progress can still reach totalBytes.
        var totalBytes = checked(frameRange.Count * source.FrameLayout.FrameSizeBytes);
        long completedBeforeFrame = 0;

        for (var frameIndex = frameRange.StartIndexInclusive;
             frameIndex < frameRange.EndIndexExclusive;
             frameIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // File numbers are 1-based and padded to at least four digits: frame index 0 becomes
            // name_f0001, and index 9999 becomes name_f10000.
            var number = frameIndex + 1;
            var requested = Path.Combine(
                fullDirectory,
                $"{baseFileName}_f{number:D4}{extension}");
            var resolvedPath = ResolveOutputPath(requested, overwritePolicy);
            if (resolvedPath is null)
            {
                // Skipped frames still advance the byte base, so the progress of later frames
                // stays aligned with totalBytes.
                skipped.Add(requested);
                completedBeforeFrame = checked(
                    completedBeforeFrame + source.FrameLayout.FrameSizeBytes);
                continue;
            }

            // The base is copied per iteration because the callback closes over it, and
            // Progress<T> may run that callback later through the captured synchronization
            // context, after completedBeforeFrame has moved on.
            var progressBase = completedBeforeFrame;
            // Per-frame progress is mapped onto the whole job: with 1,000-byte frames and three
            // frames where the second is skipped, the third frame reports 2,000 up to 3,000 of
            // 3,000.
            var frameProgress = progress is null
                ? null
                : new Progress<OperationProgress>(value => progress.Report(
                    new OperationProgress(
                        "导出帧",
                        progressBase + value.CompletedBytes,
                        totalBytes)));
            await CopyRangeAtomicallyAsync(
                    source.Path,
                    source.FrameLayout.GetFrameOffset(frameIndex),
                    source.FrameLayout.FrameSizeBytes,
                    resolvedPath,
                    overwritePolicy == OverwritePolicy.Overwrite,
                    frameProgress,
                    cancellationToken)
                .ConfigureAwait(false);
            outputs.Add(resolvedPath);
            completedBeforeFrame = checked(
                completedBeforeFrame + source.FrameLayout.FrameSizeBytes);
        }

        return new ExportResult(outputs, skipped);
    }

    /// <summary>
    /// Copies length bytes from offset into a temporary file, then moves it to destinationPath, so
    /// the destination name appears only after the copy is written and flushed.
    /// </summary>
    private static async Task CopyRangeAtomicallyAsync(
        string sourcePath,
        long offset,
        long length,
        string destinationPath,
        bool overwrite,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(destinationPath)!;
        // The leading dot plus a random GUID keeps concurrent exports to the same target from
        // sharing a temporary name.
        var tempPath = Path.Combine(
            directory,
            $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            await using var input = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                BufferSize,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            if (checked(offset + length) > input.Length)
            {
                throw new EndOfStreamException("The export range extends beyond the source file.");
            }

            input.Seek(offset, SeekOrigin.Begin);
            // CreateNew refuses to reuse an existing file, and WriteThrough asks the OS to write
            // through its cache.
            await using (var output = new FileStream(
                             tempPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             BufferSize,
                             FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                long completed = 0;
                while (completed < length)
                {
                    var requested = (int)Math.Min(buffer.Length, length - completed);
                    var read = await input.ReadAsync(buffer.AsMemory(0, requested), cancellationToken)
                        .ConfigureAwait(false);
                    if (read == 0)
                    {
                        // Reached when the source shrinks after the length check above.
                        throw new EndOfStreamException("Source ended before the export range was complete.");
                    }

                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                        .ConfigureAwait(false);
                    completed += read;
                    progress?.Report(new OperationProgress("导出帧", completed, length));
                }

                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Runs after the using block has closed the temporary file, so no open handle remains
            // on it during the move.
            File.Move(tempPath, destinationPath, overwrite);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            // After a successful move the temporary path is gone, so this deletes only what a
            // failure or cancellation left behind.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    /// <summary>
    /// Returns the path to write, or null to skip. A path that does not exist is returned unchanged
    /// under every policy, including unknown ones.
    /// </summary>
    private static string? ResolveOutputPath(string requestedPath, OverwritePolicy policy)
    {
        if (!File.Exists(requestedPath))
        {
            return requestedPath;
        }

        return policy switch
        {
            OverwritePolicy.Overwrite => requestedPath,
            OverwritePolicy.Skip => null,
            OverwritePolicy.AutoRename => FindAvailableName(requestedPath),
            _ => throw new ArgumentOutOfRangeException(nameof(policy))
        };
    }

    /// <summary>
    /// Inserts " (n)" before the extension with n counting up from 1: frame.raw becomes frame
    /// (1).raw, or frame (2).raw if that exists too.
    /// </summary>
    private static string FindAvailableName(string path)
    {
        var directory = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var suffix = 1; suffix < int.MaxValue; suffix++)
        {
            var candidate = Path.Combine(
                directory,
                $"{stem} ({suffix}){extension}");
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new IOException("No available auto-rename output path could be found.");
    }

    private static void ValidateSourceAndRange(FileSource source, FrameRange frameRange)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(frameRange);
        frameRange.ValidateAgainst(source.CompleteFrameCount);
    }
}

public sealed class RandomAccessFrameReader : IFrameReader
{
    /// <summary>
    /// Reads one complete frame into pooled memory. On success, ownership of that memory passes to
    /// the returned FrameBuffer.
    /// </summary>
    public async ValueTask<FrameBuffer> ReadFrameAsync(
        FileSource source,
        long frameIndex,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(frameIndex);
        if (frameIndex >= source.CompleteFrameCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(frameIndex),
                "Frame index exceeds complete source frames.");
        }

        // The buffer and read offsets are indexed with int, so larger frames are refused before
        // the checked cast below.
        if (source.FrameLayout.FrameSizeBytes > int.MaxValue)
        {
            throw new NotSupportedException(
                "A single frame larger than 2 GiB cannot be materialized in memory.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        var frameLength = checked((int)source.FrameLayout.FrameSizeBytes);
        var offset = source.FrameLayout.GetFrameOffset(frameIndex);
        // The pool may return more memory than requested, so frameLength travels with the buffer
        // to mark how many bytes are valid.
        var owner = MemoryPool<byte>.Shared.Rent(frameLength);
        try
        {
            // The handle closes when the method returns; bytes already copied into the buffer stay
            // valid.
            using var handle = File.OpenHandle(
                source.Path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                FileOptions.RandomAccess | FileOptions.Asynchronous);
            var totalRead = 0;
            while (totalRead < frameLength)
            {
                // Positional reads keep no shared file position. The slice shrinks as bytes
                // arrive: a 4,096-byte frame read as 3,000 and then 1,096 bytes asks for [0..4096)
                // and then [3000..4096).
                var read = await RandomAccess.ReadAsync(
                        handle,
                        owner.Memory[totalRead..frameLength],
                        checked(offset + totalRead),
                        cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    throw new EndOfStreamException(
                        "Source ended before the requested frame was complete.");
                }

                totalRead += read;
                progress?.Report(
                    new OperationProgress("读取帧", totalRead, frameLength));
            }

            return new FrameBuffer(owner, frameLength, frameIndex);
        }
        catch
        {
            // Any failure, cancellation included, returns the rented memory before rethrowing,
            // because no FrameBuffer exists yet to own it.
            owner.Dispose();
            throw;
        }
    }
}
