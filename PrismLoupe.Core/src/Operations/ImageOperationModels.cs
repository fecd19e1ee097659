/*
 * Describes one conversion job and its outcome: a request record carries the required source,
 * frame range, destination spec and transform kind plus optional tuning values with defaults,
 * while separate records report progress and list written and skipped paths.
 */
using PrismLoupe.Core.Imaging;

namespace PrismLoupe.Core.Operations;

public sealed record FrameTransformRequest
{
    public required FileSource Source { get; init; }

    public required FrameRange FrameRange { get; init; }

    public required ImageSpec DestinationSpec { get; init; }

    public required FrameTransformKind Kind { get; init; }

    public NumericConversionMode NumericMode { get; init; } = NumericConversionMode.Shift;

    public OverflowPolicy OverflowPolicy { get; init; } = OverflowPolicy.Saturate;

    /// <summary>
    /// Zero unless set; ShiftLeft picks the direction and defaults to left.
    /// </summary>
    public int ShiftCount { get; init; }

    public bool ShiftLeft { get; init; } = true;

    public ColorMatrix ColorMatrix { get; init; } = ColorMatrix.Bt709;

    public ColorRange ColorRange { get; init; }

    public byte UValue { get; init; } = 128;

    public byte VValue { get; init; } = 128;

    public ResizeFilter ResizeFilter { get; init; } = ResizeFilter.Bilinear;

    public bool AutoStretch { get; init; }
}

public sealed record OperationProgress(string Stage, long CompletedBytes, long TotalBytes)
{
    /// <summary>
    /// Divides completed by total bytes, so 50 of 200 gives 0.25; a zero total reports 1 instead of
    /// dividing by zero.
    /// </summary>
    public double Fraction => TotalBytes == 0 ? 1 : (double)CompletedBytes / TotalBytes;
}

public sealed record ExportResult(
    IReadOnlyList<string> OutputPaths,
    IReadOnlyList<string> SkippedPaths);
