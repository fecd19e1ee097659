/*
 * Half-open frame index range, checked when created and again against a file's complete frame
 * count.
 */
namespace PrismLoupe.Core.Imaging;

public sealed record FrameRange
{
    public FrameRange(long startIndexInclusive, long endIndexExclusive)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(startIndexInclusive);
        // Equal start and end is allowed and gives an empty range, e.g. (4, 4) has Count 0.
        if (endIndexExclusive < startIndexInclusive)
            throw new ArgumentOutOfRangeException(nameof(endIndexExclusive),
                "The exclusive end index cannot be less than the start index.");

        StartIndexInclusive = startIndexInclusive;
        EndIndexExclusive = endIndexExclusive;
    }

    public long StartIndexInclusive { get; }
    public long EndIndexExclusive { get; }
    /// <summary>
    /// For example, (2, 7) covers frames 2 to 6, so Count is 5.
    /// </summary>
    public long Count => checked(EndIndexExclusive - StartIndexInclusive);

    public void ValidateAgainst(long availableFrameCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(availableFrameCount);
        // Because the end is exclusive, an end equal to the available count passes; only larger
        // values throw.
        if (EndIndexExclusive > availableFrameCount)
            throw new ArgumentOutOfRangeException(nameof(availableFrameCount),
                "The frame range extends beyond the available complete frames.");
    }
}
