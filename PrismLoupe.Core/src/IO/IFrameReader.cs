/*
 * Declares reading a single frame by index from a FileSource into a FrameBuffer, with progress
 * reporting and cancellation.
 */
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;

namespace PrismLoupe.Core.IO;

public interface IFrameReader
{
    ValueTask<FrameBuffer> ReadFrameAsync(
        FileSource source,
        long frameIndex,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken);
}
