/*
 * Declares the text and hex comparison contracts and the enums that configure text comparison and
 * label each difference. Both compare methods take two file paths, report OperationProgress and
 * accept a cancellation token.
 */
using PrismLoupe.Core.Operations;

namespace PrismLoupe.Core.Compare;

public enum TextDifferenceKind
{
    Equal,
    Added,
    Removed,
    Changed
}

public enum TextEncodingMode
{
    Auto,
    Utf8,
    Utf16LittleEndian,
    Utf16BigEndian,
    Ansi,
    GB18030
}

public enum WhitespaceMode
{
    Exact,
    Trim,
    IgnoreAll
}

public interface ITextCompareService
{
    Task<TextCompareResult> CompareAsync(
        string leftPath,
        string rightPath,
        TextCompareOptions options,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken);
}

public interface IHexCompareService
{
    /// <summary>
    /// Align is optional and defaults to false, so callers that omit it get the unaligned
    /// comparison; maximumIndexedBlocks is passed in by the caller.
    /// </summary>
    Task<HexCompareResult> CompareAsync(
        string leftPath,
        string rightPath,
        int maximumIndexedBlocks,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken,
        bool align = false);

    /// <summary>
    /// Lets a viewer fetch one row at a given offset and width without re-running a comparison;
    /// returning ValueTask means a result that is already available can be awaited without
    /// allocating a Task.
    /// </summary>
    ValueTask<HexRow> ReadRowAsync(
        string path,
        long offset,
        int bytesPerRow,
        CancellationToken cancellationToken);
}
