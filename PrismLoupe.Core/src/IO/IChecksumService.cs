/*
 * Declares MD5 checksum computation at three scopes: a whole file by path, one frame of a
 * FileSource by index, and every frame in a FrameRange. Each method returns the digest as a string
 * and accepts progress reporting and cancellation.
 */
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;

namespace PrismLoupe.Core.IO;

public interface IChecksumService
{
    Task<string> ComputeWholeFileMd5Async(
        string path,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken);

    Task<string> ComputeFrameMd5Async(
        FileSource source,
        long frameIndex,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken);

    Task<string> ComputeFrameRangeMd5Async(
        FileSource source,
        FrameRange frameRange,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken);
}
