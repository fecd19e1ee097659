/*
 * Declares exporting the frames of a FileSource over a FrameRange, either combined into one output
 * file or written as separate files named from an output directory, a base file name and an
 * extension. Both methods take an OverwritePolicy, progress reporting and cancellation.
 */
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;

namespace PrismLoupe.Core.IO;

public interface IFrameExporter
{
    Task<ExportResult> ExportCombinedAsync(
        FileSource source,
        FrameRange frameRange,
        string outputPath,
        OverwritePolicy overwritePolicy,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken);

    Task<ExportResult> ExportSeparateAsync(
        FileSource source,
        FrameRange frameRange,
        string outputDirectory,
        string baseFileName,
        string extension,
        OverwritePolicy overwritePolicy,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken);
}
