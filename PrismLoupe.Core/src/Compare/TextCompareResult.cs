namespace PrismLoupe.Core.Compare;

/// <summary>Complete line-level text comparison.</summary>
public sealed record TextCompareResult(
    IReadOnlyList<TextDifference> Lines,
    int DifferenceCount,
    string LeftEncoding,
    string RightEncoding)
{
    /// <summary>Whether the accelerated line-alignment strategy was used.</summary>
    public bool UsedFastAlignment { get; init; }
}
