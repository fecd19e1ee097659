/*
 * Builds a line-level difference between two texts, read either from files in a fixed or
 * byte-order-mark-detected encoding or from pasted strings. Both entry points feed Compare, which
 * can normalize lines, strips the common leading and trailing lines, then aligns the middle with a
 * bounded Myers search or, when that gives up, a greedy increasing match. Each run of unmatched
 * lines between aligned pairs goes to PairChanges, whose cost table decides which lines pair as
 * modified and which are added or deleted. Each modified pair gets character ranges from
 * CharacterRange, and rows go in order into one list.
 */
using System.Text;
using PrismLoupe.Core.Compare;
using PrismLoupe.Core.Operations;

namespace PrismLoupe.Infrastructure.Compare;

public sealed class TextCompareService : ITextCompareService
{
    /// <summary>
    /// Registers the code-pages provider once, before any instance is used, so that EncodingFor can
    /// resolve code page 0 and 54936.
    /// </summary>
    static TextCompareService() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public async Task<TextCompareResult> CompareAsync(string leftPath, string rightPath,
        TextCompareOptions options, IProgress<OperationProgress>? progress, CancellationToken token)
    {
        Encoding leftEncoding = await DetectAsync(leftPath, options.Encoding, token).ConfigureAwait(false);
        Encoding rightEncoding = await DetectAsync(rightPath, options.Encoding, token).ConfigureAwait(false);
        string[] left = await ReadLinesAsync(leftPath, leftEncoding, token).ConfigureAwait(false);
        string[] right = await ReadLinesAsync(rightPath, rightEncoding, token).ConfigureAwait(false);
        // The encodings' WebName values are reported as the two source names in the result.
        return Compare(left, right, leftEncoding.WebName, rightEncoding.WebName, options, progress, token);
    }

    public static TextCompareResult ComparePasted(string left, string right, TextCompareOptions options,
        IProgress<OperationProgress>? progress, CancellationToken token)
    {
        // StringReader splits on \r, \n or \r\n, so a trailing newline adds no empty final line
        // and an empty string gives zero lines.
        string[] Lines(string text)
        {
            using var reader = new StringReader(text);
            var lines = new List<string>();
            for (string? line; (line = reader.ReadLine()) is not null;)
            {
                token.ThrowIfCancellationRequested();
                lines.Add(line);
            }
            return lines.ToArray();
        }
        // Pasted text has no encoding, so both sides carry the same fixed label in place of an
        // encoding name.
        return Compare(Lines(left), Lines(right), "剪贴板", "剪贴板", options, progress, token);
    }

    private static TextCompareResult Compare(string[] left, string[] right, string leftEncoding, string rightEncoding, TextCompareOptions options, IProgress<OperationProgress>? progress, CancellationToken token)
    {
        // With exact whitespace and case-sensitive matching, the input array itself is compared
        // and nothing is allocated.
        static string[] Text(string[] lines, TextCompareOptions options, CancellationToken token) => options.Whitespace == WhitespaceMode.Exact && !options.IgnoreCase
            ? lines
            : [.. lines.Select(x => { token.ThrowIfCancellationRequested(); return Normalize(x, options); })];
        // The comparison runs on the normalized arrays a and b, while the rows keep the original
        // left and right text. The total count of lines on both sides is the progress denominator.
        string[] a = Text(left, options, token), b = Text(right, options, token); int i = 0, j = 0, changes = 0; long count = (long)a.Length + b.Length; var rows = new List<TextDifference>(Math.Max(a.Length, b.Length)); token.ThrowIfCancellationRequested();
        while (i < a.Length && j < b.Length && a[i] == b[j]) Same();
        // Suffix trimming stops at p so it can't overlap the prefix. For a=[A,B,C] and b=[A,C],
        // p=1, the suffix C leaves l=2 and r=1, the middle is skipped, and Changed(2,1) emits B as
        // Removed.
        int p = i, l = a.Length, r = b.Length; while (l > p && r > p && a[l - 1] == b[r - 1]) { l--; r--; } bool fast = false;
        if (l > p && r > p)
        {
            var positions = Myers(a.AsSpan(p, l - p), b.AsSpan(p, r - p), token);
            // When Myers returns null, the greedy matcher is used and UsedFastAlignment records
            // that.
            if (fast = positions is null)
                positions = FastMatches(a.AsSpan(p, l - p), b.AsSpan(p, r - p), token);
            // Positions are relative to p. For each matched pair, Changed first emits the
            // unmatched lines before it, then Same emits the pair itself.
            foreach (var (x, y) in positions!) { Changed(p + x, p + y); Same(); }
        }
        // This handles the gap between the last match and the suffix. The suffix has equal length
        // on both sides, so j reaches b.Length when i reaches a.Length.
        Changed(l, r); while (i < a.Length) Same();
        progress?.Report(new OperationProgress("构建文本差异", count, count));
        return new TextCompareResult(rows, changes, leftEncoding, rightEncoding) { UsedFastAlignment = fast };
        // Row line numbers are 1-based; i and j are 0-based cursors.
        void Same() { rows.Add(new TextDifference(TextDifferenceKind.Equal, i + 1, j + 1, left[i], right[j])); i++; j++; Report(); }
        void Changed(int endA, int endB)
        {
            int baseA = i, baseB = j;
            // The kinds table, when present, is indexed relative to baseA and baseB and gives the
            // best first move from each cell.
            var kinds = PairChanges(a.AsSpan(i, endA - i), b.AsSpan(j, endB - j), token);
            while (i < endA || j < endB)
            {
                var k = kinds is not null ? kinds[i - baseA, j - baseB] : (TextDifferenceKind?)null;
                (CharacterDifference leftRange, CharacterDifference rightRange) = i < endA && j < endB && k is not (TextDifferenceKind.Added or TextDifferenceKind.Removed)
                    ? CharacterRange(left[i], right[j], options) : default;
                // Without a table, lines pair in order while both sides remain, then leftovers
                // become Removed and then Added. For 3 left lines and 1 right line this gives
                // Changed, Removed, Removed.
                if (i < endA && j < endB && k is not (TextDifferenceKind.Added or TextDifferenceKind.Removed))
                {
                    rows.Add(new(TextDifferenceKind.Changed, i + 1, j + 1, left[i], right[j], leftRange, rightRange)); i++; j++;
                }
                else if (i < endA && k != TextDifferenceKind.Added) { rows.Add(new(TextDifferenceKind.Removed, i + 1, null, left[i], null)); i++; }
                else { rows.Add(new(TextDifferenceKind.Added, null, j + 1, null, right[j])); j++; }
                changes++; Report();
            }
        }
        void Report()
        {
            token.ThrowIfCancellationRequested();
            // Cancellation is checked on every row, but progress is reported only when the row
            // count is a multiple of 1024.
            if ((rows.Count & 1023) == 0) progress?.Report(new OperationProgress("构建文本差异", (long)i + j, count));
        }
    }

    private static List<(int, int)>? Myers(ReadOnlySpan<string> a, ReadOnlySpan<string> b, CancellationToken token)
    {
        // Any edit script needs at least as many steps as the length difference, so a difference
        // above the 2048-step limit can't succeed.
        if (Math.Abs(a.Length - b.Length) > 2048) return null;
        var traces = new List<int[]>();
        for (int d = 0; d <= 2048; d++)
        {
            token.ThrowIfCancellationRequested();
            // Index k of step d holds the furthest x on diagonal x - y = 2k - d.
            int[] current = new int[d + 1]; traces.Add(current);
            for (int k = 0; k <= d; k++)
            {
                int oldK = 2 * k - d; int x = d == 0 ? 0 : ForwardInsertion(traces[d - 1], k, out _), y = x - oldK;
                while (x < a.Length && y < b.Length && a[x] == b[y]) { x++; y++; }
                current[k] = x;
                // Only a path that reaches both ends stops the search and is traced back.
                if (x < a.Length || y < b.Length) continue;
                var result = new List<(int, int)>();
                for (int step = d; step > 0; step--)
                {
                    // Recomputes where this step's snake began, so the matched lines from there to
                    // the current x can be emitted in reverse.
                    int oldIndex = (x - y + step) / 2, ox = ForwardInsertion(traces[step - 1], oldIndex, out var oldInsert);
                    while (x > ox) result.Add((--x, --y));
                    // Undoes this step's single insertion or deletion before moving to the
                    // previous step.
                    if (oldInsert) y--; else x--;
                }
                while (x > 0 && y > 0) result.Add((--x, --y));
                // The pairs were collected backwards, so they are reversed into ascending order.
                result.Reverse(); return result;
            }
        }
        return null;
    }

    private static List<(int, int)> FastMatches(ReadOnlySpan<string> a, ReadOnlySpan<string> b, CancellationToken token)
    {
        // After the backward pass, last maps each string to its earliest index in b, and
        // previous[j] holds the next later index of the same string, or -1.
        var last = new Dictionary<string, int>(StringComparer.Ordinal); var previous = new int[b.Length];
        for (int j = b.Length - 1; j >= 0; j--) { token.ThrowIfCancellationRequested(); previous[j] = last.GetValueOrDefault(b[j], -1); last[b[j]] = j; }
        var pairs = new List<(int, int)>(); int minB = -1;
        for (int i = 0; i < a.Length; i++)
        {
            token.ThrowIfCancellationRequested(); if (!last.TryGetValue(a[i], out int j)) continue;
            while (j != -1 && j <= minB) j = previous[j];
            // Advancing last to the next occurrence lets a later equal line in a use it. A key
            // with no occurrence left is removed.
            if (j == -1) last.Remove(a[i]); else { pairs.Add((i, j)); last[a[i]] = previous[j]; minB = j; }
        }
        return pairs;
    }

    private static async Task<string[]> ReadLinesAsync(string path, Encoding encoding, CancellationToken token)
    {
        // The reader's own byte-order-mark detection decides the decoding when a mark is present.
        var lines = new List<string>(); using var reader = new StreamReader(path, encoding, true);
        for (string? line; (line = await reader.ReadLineAsync(token).ConfigureAwait(false)) is not null;) lines.Add(line); return [.. lines];
    }

    private static async Task<Encoding> DetectAsync(string path, TextEncodingMode mode, CancellationToken token)
    {
        if (mode != TextEncodingMode.Auto) return EncodingFor(mode);
        byte[] bom = new byte[4];
        await using var stream = File.OpenRead(path);
        // Up to four bytes are read, and only marks found in the first three are recognized.
        int n = await stream.ReadAsync(bom, token);
        // Without a recognized mark, a strict UTF-8 decoder is used, so invalid bytes throw while
        // the lines are read.
        return n >= 2 && bom[0] == 0xff && bom[1] == 0xfe ? Encoding.Unicode
            : n >= 2 && bom[0] == 0xfe && bom[1] == 0xff ? Encoding.BigEndianUnicode
            : n >= 3 && bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf ? new UTF8Encoding(true) : new UTF8Encoding(false, true);
    }

    /// <summary>
    /// With the code-pages provider registered, code page 0 maps to the system's active ANSI code
    /// page. Any other mode falls back to strict UTF-8.
    /// </summary>
    private static Encoding EncodingFor(TextEncodingMode m) => m switch
    {
        TextEncodingMode.Utf16LittleEndian => Encoding.Unicode,
        TextEncodingMode.Utf16BigEndian => Encoding.BigEndianUnicode,
        TextEncodingMode.Ansi => Encoding.GetEncoding(0),
        TextEncodingMode.GB18030 => Encoding.GetEncoding(54936), _ => new UTF8Encoding(false, true)
    };

    private static string Normalize(string value, TextCompareOptions o)
    {
        // Ignore drops every whitespace character, so "  Foo bar " with IgnoreCase becomes
        // "FOOBAR".
        var text = o.Whitespace switch { WhitespaceMode.Trim => value.Trim(), WhitespaceMode.IgnoreAll => new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray()), _ => value };
        return o.IgnoreCase ? text.ToUpperInvariant() : text;
    }

    private static TextDifferenceKind[,]? PairChanges(ReadOnlySpan<string> a, ReadOnlySpan<string> b, CancellationToken token)
    {
        int m = a.Length, n = b.Length;
        // A single pair or an empty side needs no table, and blocks above 32,768 cells use
        // in-order pairing instead.
        if (m is 0 || n is 0 || (m == 1 && n == 1) || (long)m * n > 32_768) return null;
        var actions = new TextDifferenceKind[m + 1, n + 1];
        // The base row holds the cost of inserting all remaining right lines, 100 each.
        int[] next = Enumerable.Range(0, n + 1).Select(j => (n - j) * 100).ToArray();
        for (int i = m - 1; i >= 0; i--)
        {
            token.ThrowIfCancellationRequested();
            // diagonal keeps the cell below and to the right before next[j] is overwritten.
            // next[n] adds 100 per left line deleted.
            int diagonal = next[n]; next[n] += 100;
            for (int j = n - 1; j >= 0; j--)
            {
                // Pairing costs 150 minus a similarity of 0 to 140. It therefore always costs less
                // than a deletion plus an insertion (200), and similarity only decides which lines
                // pair.
                int match = diagonal + 150 - Similarity(a[i], b[j]), delete = next[j] + 100, insert = next[j + 1] + 100;
                diagonal = next[j]; next[j] = Math.Min(match, Math.Min(insert, delete));
                // Ties prefer Changed, then Removed, then Added.
                actions[i, j] = next[j] == match ? TextDifferenceKind.Changed : next[j] == delete ? TextDifferenceKind.Removed : TextDifferenceKind.Added;
            }
        }
        return actions;

        static int Similarity(string x, string y)
        {
            var xt = x.AsSpan().Trim(); var yt = y.AsSpan().Trim();
            int limit = Math.Min(256, Math.Min(xt.Length, yt.Length)), prefix = 0, suffix = 0;
            while (prefix < limit && xt[prefix] == yt[prefix]) prefix++;
            while (suffix < limit - prefix && xt[^(suffix + 1)] == yt[^(suffix + 1)]) suffix++;
            // For "foo(1)" and "foo(2)", the prefix is 4 and the suffix is 1, so 140*5/6 = 116 and
            // pairing costs 34. Lines that are both blank score 0.
            return 140 * (prefix + suffix) / Math.Clamp(Math.Max(xt.Length, yt.Length), 1, 256);
        }
    }

    // Shared affixes are skipped before the bounded dynamic programming step.
    private static (CharacterDifference A, CharacterDifference B) CharacterRange(
        string? a, string? b, TextCompareOptions options)
    {
        // IgnoreCase is applied per character here as well.
        bool Same(char x, char y) => x == y || options.IgnoreCase && char.ToUpperInvariant(x) == char.ToUpperInvariant(y);
        int start = 0;
        while (start < a!.Length && start < b!.Length && Same(a[start], b[start])) start++;
        int leftLength = a.Length - start, rightLength = b!.Length - start;
        while (leftLength > 0 && rightLength > 0 && Same(a[start + leftLength - 1], b[start + rightLength - 1]))
        {
            leftLength--; rightLength--;
        }
        // When one side differs by at most one character, or the table would exceed 16,384 cells,
        // one range per side covers the whole differing middle. For "abXcd" and "abYZcd", that
        // gives (2,1) and (2,2).
        if (leftLength <= 1 || rightLength <= 1 || (long)leftLength * rightLength > 16_384)
            return (new CharacterDifference(start, leftLength), new CharacterDifference(start, rightLength));

        // table[i, j] is the longest common subsequence length of the first i and j middle
        // characters.
        var table = new int[leftLength + 1, rightLength + 1];
        for (int i = 0; i < leftLength; i++)
        for (int j = 0; j < rightLength; j++)
            table[i + 1, j + 1] = Same(a[start + i], b[start + j])
                ? table[i, j] + 1 : Math.Max(table[i, j + 1], table[i + 1, j]);

        CharacterDifference? leftRuns = null, rightRuns = null;
        int x = leftLength, y = rightLength;
        // Walks back from the end, collecting each run of differing characters, then consumes one
        // matching pair.
        while (x > 0 || y > 0)
        {
            int xEnd = x, yEnd = y;
            while (x > 0 || y > 0)
            {
                if (x > 0 && y > 0 && Same(a[start + x - 1], b[start + y - 1])) break;
                // On ties the walk steps back in the left string first.
                if (y == 0 || (x > 0 && table[x - 1, y] >= table[x, y - 1])) x--; else y--;
            }
            // Runs are prepended through Next, so each list ends up in ascending order.
            if (xEnd > x) leftRuns = new CharacterDifference(start + x, xEnd - x) { Next = leftRuns };
            if (yEnd > y) rightRuns = new CharacterDifference(start + y, yEnd - y) { Next = rightRuns };
            if (x > 0 && y > 0) { x--; y--; }
        }
        // If no run was found, a zero-length range at start is returned.
        return (leftRuns ?? new CharacterDifference(start, 0), rightRuns ?? new CharacterDifference(start, 0));
    }

    /// <summary>
    /// Picks the predecessor on step d for index p: insertion from index p, keeping x, or deletion
    /// from index p - 1, with x + 1. Index 0 must insert, index d must delete, and otherwise the
    /// larger x wins.
    /// </summary>
    internal static int ForwardInsertion(int[] previous, int p, out bool insert)
    {
        insert = p == 0 || (p < previous.Length && previous[p - 1] < previous[p]);
        return insert ? previous[p] : previous[p - 1] + 1;
    }
}
