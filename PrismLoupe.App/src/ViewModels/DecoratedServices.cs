/*
 * Wraps the histogram, checksum and frame export services so that each call runs as a named job in
 * the app task queue through IAppTaskRunner.RunAsync. Each method hands the runner a lambda that
 * calls the inner service with the runner's own progress and token. The caller's progress and
 * token go to the runner as uiProgress and cancellationToken. The export wrappers also give the
 * runner the output path or directory along with the job name.
 */
using PrismLoupe.App.Services;
using PrismLoupe.Core.Analysis;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.IO;
using PrismLoupe.Core.Operations;

namespace PrismLoupe.App.ViewModels;

/// <summary>
/// Decorator over another IHistogramService that adds no logic beyond routing the call through the
/// queue.
/// </summary>
sealed class HistogramTaskService : IHistogramService
{
    readonly IHistogramService _inner;
    readonly IAppTaskRunner _tasks;
    public HistogramTaskService(IHistogramService inner, IAppTaskRunner tasks) { _inner = inner; _tasks = tasks; }
    /// <summary>
    /// The p and ct handed to the lambda come from the queued job, not from the caller. So the
    /// inner scan sees queue cancellation and throttled progress.
    /// </summary>
    public Task<HistogramScanResult> ScanGrayAsync(FileSource source, long sampleEvery,
        IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
        => _tasks.RunAsync("全文件直方图", outputPath: null, operation: (p, ct) => _inner.ScanGrayAsync(source, sampleEvery, p, ct),
            uiProgress: progress, cancellationToken: cancellationToken);
}

sealed class ChecksumTaskService : IChecksumService
{
    readonly IChecksumService _inner;
    readonly IAppTaskRunner _tasks;
    public ChecksumTaskService(IChecksumService inner, IAppTaskRunner tasks) { _inner = inner; _tasks = tasks; }
    /// <summary>
    /// The three checksum methods differ only in job name and arguments. Each returns whatever
    /// string the inner service produces once the queued job completes.
    /// </summary>
    public Task<string> ComputeWholeFileMd5Async(string path, IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
        => _tasks.RunAsync("文件 MD5", outputPath: null, operation: (p, ct) => _inner.ComputeWholeFileMd5Async(path, p, ct),
            uiProgress: progress, cancellationToken: cancellationToken);
    public Task<string> ComputeFrameMd5Async(FileSource source, long frameIndex,
        IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
        => _tasks.RunAsync("帧 MD5", outputPath: null, operation: (p, ct) => _inner.ComputeFrameMd5Async(source, frameIndex, p, ct),
            uiProgress: progress, cancellationToken: cancellationToken);
    public Task<string> ComputeFrameRangeMd5Async(FileSource source, FrameRange frameRange,
        IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
        => _tasks.RunAsync("帧范围 MD5", outputPath: null, operation: (p, ct) => _inner.ComputeFrameRangeMd5Async(source, frameRange, p, ct),
            uiProgress: progress, cancellationToken: cancellationToken);
}

sealed class ExportTaskService : IFrameExporter
{
    readonly IFrameExporter _inner;
    readonly IAppTaskRunner _tasks;
    public ExportTaskService(IFrameExporter inner, IAppTaskRunner tasks) { _inner = inner; _tasks = tasks; }
    /// <summary>
    /// Unlike the analysis wrappers, exports pass outputPath as the runner's second argument, and
    /// AppTaskRunner hands it to the queue when enqueuing.
    /// </summary>
    public Task<ExportResult> ExportCombinedAsync(FileSource source, FrameRange frameRange, string outputPath,
        OverwritePolicy overwritePolicy, IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
        => _tasks.RunAsync("导出帧", outputPath, (p, ct) => _inner.ExportCombinedAsync(
            source, frameRange, outputPath, overwritePolicy, p, ct),
            uiProgress: progress, cancellationToken: cancellationToken);
    /// <summary>
    /// Passes only the directory as the job's output path, not the individual file names the inner
    /// exporter derives from baseFileName and extension.
    /// </summary>
    public Task<ExportResult> ExportSeparateAsync(FileSource source, FrameRange frameRange,
        string outputDirectory, string baseFileName, string extension, OverwritePolicy overwritePolicy,
        IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
        => _tasks.RunAsync("分帧导出", outputDirectory, (p, ct) => _inner.ExportSeparateAsync(
            source, frameRange, outputDirectory, baseFileName, extension, overwritePolicy, p, ct),
            uiProgress: progress, cancellationToken: cancellationToken);
}
