/*
 * Holds a byte comparison: difference blocks, counts and the gaps where one side has bytes the
 * other lacks. FileOffset maps a display position through the last gap at or before it, and
 * DisplayPosition inverts it by binary search.
 */
namespace PrismLoupe.Core.Compare;

/// <summary>One bounded contiguous byte-difference block.</summary>
public sealed record ByteDifferenceBlock(long Offset, long Length);

/// <summary>An unpaired run of bytes in the aligned display, with the file offsets of both sides where it starts.</summary>
public sealed record HexGap(long Position, long Left, long Right, int Length, bool MissingLeft);

/// <summary>Complete comparison summary over all bytes, plus a complete bounded block index.</summary>
public sealed record HexCompareResult(
    IReadOnlyList<ByteDifferenceBlock> Blocks,
    long LeftLength,
    long RightLength,
    bool BlockIndexTruncated)
{
    /// <summary>Total number of contiguous difference blocks (greater than Blocks.Count when truncated).</summary>
    public long TotalBlocks { get; init; } = Blocks.Count;

    public long DifferentBytes { get; init; }

    public long DifferentBits { get; init; }

    public long UnpairedBytes { get; init; }

    public IReadOnlyList<HexGap> Gaps { get; init; } = Array.Empty<HexGap>();

    public long DisplayLength { get; init; } = Math.Max(LeftLength, RightLength);

    public long FileOffset(long position, bool left)
    {
        // Finds the first gap starting after position, so Gaps must be sorted by Position.
        int lo = 0, hi = Gaps.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (Gaps[mid].Position <= position) lo = mid + 1;
            else hi = mid;
        }
        if (lo == 0) return Math.Min(position, left ? LeftLength : RightLength);
        var gap = Gaps[lo - 1];
        long current = position - gap.Position;
        // A gap missing on this side has no bytes here, so its length is removed. Example: gap at
        // 100, length 10, missing left, Left 100, maps display 105 to 100 and 115 to 105.
        if (gap.MissingLeft == left) current = Math.Max(0, current - gap.Length);
        return Math.Min((left ? gap.Left : gap.Right) + current, left ? LeftLength : RightLength);
    }

    public long DisplayPosition(long offset, bool left)
    {
        if (Gaps.Count == 0) return offset;
        long lo = 0, hi = DisplayLength;
        while (lo < hi)
        {
            long mid = lo + (hi - lo) / 2;
            // Finds the last display position mapping at or below offset, relying on FileOffset
            // never decreasing.
            if (FileOffset(mid, left) <= offset) lo = mid + 1; else hi = mid;
        }
        return lo - 1;
    }
}
