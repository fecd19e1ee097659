/*
 * Backs the file comparison window. Text mode lists the line differences from ITextCompareService.
 * Hex mode indexes the differing blocks through IHexCompareService, then shows one page of 16-byte
 * rows read from both files at the display position, marks the bytes that differ, and lists the
 * bits of the selected byte on both sides.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrismLoupe.App.Services;
using PrismLoupe.Core.Compare;
using PrismLoupe.Core.Operations;

namespace PrismLoupe.App.ViewModels;

public sealed partial class CompareViewModel(ITextCompareService text, IHexCompareService hex) : ObservableObject
{
    /// <summary>
    /// One page shows at most 32 rows of 16 bytes, so a page covers 512 display positions from its
    /// start.
    /// </summary>
    private const int BytesPerRow = 16, RowsPerPage = 32;
    /// <summary>
    /// Result of the last hex comparison; until one completes ShowRowsAsync does nothing, so
    /// address jumps and difference picks stay empty.
    /// </summary>
    private HexCompareResult? _hex;
    /// <summary>
    /// Cleaned paths captured when a comparison starts, so later page reads go to the compared
    /// files even if the path boxes are edited afterwards.
    /// </summary>
    private string _left = "", _right = "";

    /// <summary>
    /// Changing Mode also raises IsText and IsHex, which the window binds to switch between the two
    /// result views.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsText), nameof(IsHex))] private CompareMode _mode;
    [ObservableProperty] private string _leftPath = "";
    [ObservableProperty] private string _rightPath = "";
    [ObservableProperty] private bool _ignoreCase;
    [ObservableProperty] private bool _align;
    [ObservableProperty] private string _status = "选择两个文件后开始对比。";
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private IReadOnlyList<TextDifference> _textLines = [];
    [ObservableProperty] private IReadOnlyList<HexDifferenceSummary> _differences = [];
    [ObservableProperty] private IReadOnlyList<BitCell> _bits = [];
    [ObservableProperty] private string _address = "0";

    public bool IsText => Mode == CompareMode.Text;
    public bool IsHex => Mode == CompareMode.Hex;
    public ObservableCollection<HexDisplayRow> Rows { get; } = [];

    /// <summary>
    /// The generated cancel command cancels the token passed here; cancellation ends in the
    /// OperationCanceledException handler below.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task CompareAsync(CancellationToken token)
    {
        _left = PathInput.Clean(LeftPath); _right = PathInput.Clean(RightPath);
        var progress = new Progress<OperationProgress>(p => ProgressPercent = p.Fraction * 100);
        // Progress<T> runs this callback on the context it was created on, so the bound
        // ProgressPercent is set there; the service reports a 0–1 fraction, scaled here to
        // percent.
        try
        {
            Status = "正在对比…";
            if (IsText)
            {
                var result = await text.CompareAsync(_left, _right, new TextCompareOptions(IgnoreCase: IgnoreCase), progress, token);
                TextLines = result.Lines;
                Status = $"{result.DifferenceCount:N0} 处差异  ·  A {result.LeftEncoding} / B {result.RightEncoding}";
                return;
            }
            _hex = await hex.CompareAsync(_left, _right, 100_000, progress, token, Align);
            // Differences are numbered from 1; each keeps the display offset plus the matching
            // offset in each file, where FileOffset's true argument selects the left file as in
            // ShowRowsAsync.
            Differences = _hex.Blocks.Select((block, index) => new HexDifferenceSummary(index + 1, block.Offset, block.Length,
                _hex.FileOffset(block.Offset, true), _hex.FileOffset(block.Offset, false))).ToArray();
            Status = $"{_hex.TotalBlocks:N0} 个差异块  ·  {_hex.DifferentBytes:N0} 字节不同  ·  A {_hex.LeftLength:N0} B / B {_hex.RightLength:N0} B"
                + (_hex.BlockIndexTruncated ? "（差异列表已截断）" : "");
            // The first page is shown from display position 0 once the block index is in place.
            await ShowRowsAsync(0, token);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException)
        {
            // Only file and input errors are turned into a status message; any other exception
            // leaves the command.
            Status = "对比失败：" + exception.Message;
        }
        catch (OperationCanceledException) { Status = "对比已取消。"; }
    }

    /// <summary>
    /// A null selection is ignored; page loads from here take no token, so they cannot be
    /// cancelled.
    /// </summary>
    [RelayCommand]
    private Task GoToDifferenceAsync(HexDifferenceSummary? difference) => difference is null ? Task.CompletedTask : ShowRowsAsync(difference.Offset, CancellationToken.None);

    /// <summary>Jumps to a hexadecimal display address such as 1F40.</summary>
    [RelayCommand]
    private Task GoToAddressAsync() => long.TryParse(Address, System.Globalization.NumberStyles.HexNumber, null, out var position)
        ? ShowRowsAsync(position, CancellationToken.None) : Task.CompletedTask;

    /// <summary>
    /// Selecting a byte also marks the byte at the same position on the other side and compares
    /// their bits, most significant first.
    /// </summary>
    [RelayCommand]
    private void SelectByte(HexByteDisplay? selected)
    {
        if (selected is null) return;
        // The counterpart is matched by display offset, which both sides share for the same
        // column.
        HexByteDisplay? counterpart = null;
        foreach (var row in Rows)
            foreach (var item in row.LeftBytes.Concat(row.RightBytes))
            {
                // Every byte on the page is revisited, so marks from the previous selection are
                // cleared in the same pass.
                item.IsPrimarySelected = item == selected;
                item.IsCounterpartSelected = item != selected && item.Offset == selected.Offset;
                if (item.IsCounterpartSelected) counterpart = item;
            }
        // a is always the left text and b the right, whichever side was clicked; a missing
        // counterpart stays null.
        var (a, b) = selected.Side == HexByteSide.Left ? (selected.Text, counterpart?.Text) : (counterpart?.Text, selected.Text);
        Bits = Enumerable.Range(0, 8).Select(bit =>
        {
            // A padding cell "--" or a missing byte shows as "-"; otherwise the hex text is
            // shifted, e.g. "A5" gives 1 for bit 7 and 0 for bit 6.
            string Bit(string? value) => value is null || value == "--" ? "-" : ((Convert.ToByte(value, 16) >> (7 - bit)) & 1).ToString();
            var (x, y) = (Bit(a), Bit(b));
            // Bits run from b7 down to b0, and a row is marked different when the two sides'
            // digits differ.
            return new BitCell(7 - bit, $"b{7 - bit}", x, y, x != y, false, $"0x{selected.Offset:X8} 位 {7 - bit}：A {x} / B {y}");
        }).ToArray();
    }

    private async Task ShowRowsAsync(long position, CancellationToken token)
    {
        if (_hex is null) return;
        // The position is clamped into the display range and rounded down to a row start: 37 gives
        // 32, 1F40 hex stays 8000. With an empty display the start becomes 0 and no row is read.
        var start = Math.Max(0, Math.Min(position, _hex.DisplayLength - 1)) / BytesPerRow * BytesPerRow;
        // The address box is rewritten with the page start, so it always shows where the page
        // really begins.
        Address = start.ToString("X");
        Rows.Clear();
        // Rows stop after 32 or at the end of the display length, whichever comes first.
        for (var row = 0; row < RowsPerPage && start + row * BytesPerRow < _hex.DisplayLength; row++)
        {
            var at = start + row * BytesPerRow;
            // Each side is read at its own file offset for the same display position.
            var left = await hex.ReadRowAsync(_left, _hex.FileOffset(at, true), BytesPerRow, token);
            var right = await hex.ReadRowAsync(_right, _hex.FileOffset(at, false), BytesPerRow, token);
            // An empty hex text yields no bytes; splitting it would give one empty entry.
            string[] a = left.Hex.Length == 0 ? [] : left.Hex.Split(' '), b = right.Hex.Length == 0 ? [] : right.Hex.Split(' ');
            // Each side is padded to 16 cells with "--"; a cell is different when its text differs
            // from the other side's at the same index, including where only one side has a byte.
            List<HexByteDisplay> Side(string[] mine, string[] other, HexByteSide side, long offset) => Enumerable.Range(0, BytesPerRow).Select(i =>
                new HexByteDisplay(i < mine.Length ? mine[i] : "--", (i < mine.Length ? mine[i] : null) != (i < other.Length ? other[i] : null),
                    at + i, side, offset + i)).ToList();
            var leftBytes = Side(a, b, HexByteSide.Left, left.Offset);
            var rightBytes = Side(b, a, HexByteSide.Right, right.Offset);
            // The difference test is symmetric, so checking the left cells is enough to flag the
            // row.
            Rows.Add(new HexDisplayRow(at, leftBytes, left.Ascii, rightBytes, right.Ascii, leftBytes.Any(x => x.Different)));
        }
    }
}
