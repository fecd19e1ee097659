/*
 * One shown byte on one side of a hex row; its text, difference flag, side and both offsets are
 * fixed at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrismLoupe.App.ViewModels;

public sealed partial class HexByteDisplay(string text, bool different, long offset, HexByteSide side, long fileOffset) : ObservableObject
{
    public long FileOffset { get; } = fileOffset;

    public string Text { get; } = text;

    public bool Different { get; } = different;

    public long Offset { get; } = offset;

    public HexByteSide Side { get; } = side;

    /// <summary>
    /// Only these two flags change after construction; the toolkit generates notifying properties
    /// so bound views update.
    /// </summary>
    [ObservableProperty]
    private bool _isPrimarySelected;

    [ObservableProperty]
    private bool _isCounterpartSelected;
}
