/*
 * Checks the text and hex compare services on small files made through Write: line kinds and
 * character ranges in text mode, difference blocks, lengths and row reading in hex mode.
 */
using System.Text;
using PrismLoupe.Core.Compare;

namespace PrismLoupe.Tests;

public sealed class CompareTests : ServiceTest
{
    [Fact]
    public async Task TextCompareMarksChangedRemovedAndAddedLines()
    {
        var left = Write("a.txt", Encoding.UTF8.GetBytes("one\ntwo\nthree\n"));
        var right = Write("b.txt", Encoding.UTF8.GetBytes("one\ntwO\nthree\nfour\n"));
        var result = await Get<ITextCompareService>().CompareAsync(left, right, new TextCompareOptions(), null, CancellationToken.None);
        // "two" changed to "twO" and the added "four" make two differences.
        Assert.Equal(2, result.DifferenceCount);
        Assert.Equal(TextDifferenceKind.Changed, result.Lines[1].Kind);
        Assert.Equal(TextDifferenceKind.Added, result.Lines[^1].Kind);
        // Character ranges index the original lines, indent included, whatever the whitespace mode.
        var indented = await Get<ITextCompareService>().CompareAsync(Write("c.txt", "  ab1\n"u8.ToArray()),
            Write("d.txt", "  ab2\n"u8.ToArray()), new TextCompareOptions(Whitespace: WhitespaceMode.Trim), null, CancellationToken.None);
        // The two leading spaces count, so the differing '1' starts at index 4 with length 1.
        Assert.Equal(new CharacterDifference(4, 1), indented.Lines[0].LeftCharacterDifference);
    }

    [Fact]
    public async Task HexCompareFindsDifferenceBlocksAndReadsRows()
    {
        var left = Write("a.bin", [1, 2, 3, 4, 5, 6, 7, 8]);
        var right = Write("b.bin", [1, 2, 0xFF, 0xFF, 5, 6, 7, 8, 9]);
        var service = Get<IHexCompareService>();
        var result = await service.CompareAsync(left, right, 16, null, CancellationToken.None);
        // The extra byte on the right is a difference of its own.
        Assert.Equal([new ByteDifferenceBlock(2, 2), new ByteDifferenceBlock(8, 1)], result.Blocks);
        // Bytes 3 and 4 differ from FF FF and the ninth byte exists only on the right: 2 + 1 = 3.
        Assert.Equal(3, result.DifferentBytes);
        // The display length follows the longer file, 9 bytes.
        Assert.Equal(9, result.DisplayLength);
        var row = await service.ReadRowAsync(right, 0, 8, CancellationToken.None);
        Assert.Equal(8, row.ByteCount);
        // The row is read from offset 0 of the right file, so it starts with its first four bytes.
        Assert.StartsWith("01 02 FF FF", row.Hex, StringComparison.OrdinalIgnoreCase);
    }
}
