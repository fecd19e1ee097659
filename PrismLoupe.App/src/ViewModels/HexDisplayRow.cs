/*
 * One hex row holding both sides' bytes and ASCII text.
 */
namespace PrismLoupe.App.ViewModels;

public sealed record HexDisplayRow(
    long Offset,
    IReadOnlyList<HexByteDisplay> LeftBytes,
    string LeftAscii,
    IReadOnlyList<HexByteDisplay> RightBytes,
    string RightAscii,
    bool Different)
{
    /// <summary>
    /// The first byte not shown as "--" supplies the offset, e.g. 4096 gives 00001000; a row of
    /// only "--" shows "—".
    /// </summary>
    public string OffsetText => LeftBytes.FirstOrDefault(b => b.Text != "--")?.FileOffset.ToString("X8") ?? "—";
    public string RightOffsetText => RightBytes.FirstOrDefault(b => b.Text != "--")?.FileOffset.ToString("X8") ?? "—";
}
