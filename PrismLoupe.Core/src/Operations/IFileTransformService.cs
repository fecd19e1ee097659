/*
 * Declares the file-level transform and image-arithmetic contracts along with their rounding,
 * resize-filter and arithmetic-kind enums. IFileTransformService applies a FrameTransformRequest
 * or a FrameRepeatRequest and writes one output file under an OverwritePolicy.
 * IImageMathFileService combines frames drawn from several sources over a shared FrameRange; both
 * services report progress and accept cancellation.
 */
using PrismLoupe.Core.Imaging;

namespace PrismLoupe.Core.Operations;

public enum IntegerRoundingMode
{
    ToNearest,
    Floor,
    Truncate,
    Ceiling
}

public enum ResizeFilter
{
    Bilinear,
    Nearest
}

public enum ImageArithmeticKind
{
    Add,
    Subtract
}

public interface IFileTransformService
{
    Task<TransformResult> TransformAsync(
        FrameTransformRequest request,
        string outputPath,
        OverwritePolicy overwritePolicy,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken);

    Task<TransformResult> RepeatAsync(
        FrameRepeatRequest request,
        string outputPath,
        OverwritePolicy overwritePolicy,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken);
}

public interface IImageMathFileService
{
    /// <summary>
    /// Takes a list of sources, a list of weights and an IntegerRoundingMode, so the mean can be
    /// weighted and then rounded back to integer samples by the chosen rule.
    /// </summary>
    Task<TransformResult> MeanAsync(
        IReadOnlyList<FileSource> sources,
        FrameRange range,
        IReadOnlyList<double> weights,
        IntegerRoundingMode rounding,
        string outputPath,
        OverwritePolicy overwritePolicy,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken);

    /// <summary>
    /// Combines exactly two sources using the chosen ImageArithmeticKind; OverflowPolicy decides
    /// what happens when a result falls outside the sample range.
    /// </summary>
    Task<TransformResult> ArithmeticAsync(
        FileSource first,
        FileSource second,
        FrameRange range,
        ImageArithmeticKind kind,
        OverflowPolicy overflowPolicy,
        string outputPath,
        OverwritePolicy overwritePolicy,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken);
}
