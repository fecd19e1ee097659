/*
 * Numbered difference range; Detail shows both sides' hex offsets only when they differ.
 */
namespace PrismLoupe.App.ViewModels;

public sealed record HexDifferenceSummary(int Index, long Offset, long Length, long Left, long Right)
{
    public string Title => $"差异 {Index:N0}  ·  {Length:N0} B";

    public string Detail => Left != Right ? $"A {Left:X8} / B {Right:X8}" : $"0x{Left:X8}";
}
