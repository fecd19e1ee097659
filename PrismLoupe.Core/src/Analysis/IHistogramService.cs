/*
 * Declares an asynchronous grayscale histogram scan over a FileSource and the record it returns.
 * The record carries the bins, how many frames were scanned out of the total, and whether the scan
 * was sampled; a sampleEvery value is passed in, and progress and cancellation are supported.
 */
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;

namespace PrismLoupe.Core.Analysis;

public sealed record HistogramScanResult(
    long[] Bins,
    long FramesScanned,
    long TotalFrames,
    bool IsSampled);

public interface IHistogramService
{
    Task<HistogramScanResult> ScanGrayAsync(
        FileSource source,
        long sampleEvery,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken);
}
