/*
 * Compares two files in pooled 1 MiB chunks while keeping a display offset that advances over
 * paired bytes and over gap bytes alike, so difference blocks, gaps and DisplayLength share one
 * coordinate space. CompareAsync drives the scan, calls FindShift when aligning to detect extra
 * bytes on one side, and uses Close to fold each open difference run into the totals. ReadRowAsync
 * and the scan both open files through Open.
 */
using System.Buffers;
using System.Text;
using PrismLoupe.Core.Compare;
using PrismLoupe.Core.Operations;

namespace PrismLoupe.Infrastructure.Compare;

public sealed class HexCompareService : IHexCompareService
{
    const int ChunkSize = 1024 * 1024;
    /// <summary>
    /// FindShift searches at most this many bytes with a 16-byte window, so it can detect shifts of
    /// up to 4096 bytes.
    /// </summary>
    const int ProbeSize = 4096 + 16;

    public async Task<HexCompareResult> CompareAsync(
        string leftPath, string rightPath, int maximumIndexedBlocks,
        IProgress<OperationProgress>? progress, CancellationToken token, bool align = false)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumIndexedBlocks);
        token.ThrowIfCancellationRequested();

        await using var left = Open(leftPath);
        await using var right = Open(rightPath);
        long leftLength = left.Length, rightLength = right.Length;
        long total = Math.Max(leftLength, rightLength);
        List<HexGap> gaps = [];
        long offset = 0;
        // A negative start means no difference run is open; otherwise it holds the display offset
        // where the run began.
        long start = -1, differentBytes = 0, bits = 0, unpaired = 0, totalBlocks = 0;
        var blocks = new List<ByteDifferenceBlock>();
        byte[] lb = ArrayPool<byte>.Shared.Rent(ChunkSize), rb = ArrayPool<byte>.Shared.Rent(ChunkSize);
        // Ends the open run at the display offset end. Runs past the cap still count toward
        // totalBlocks and differentBytes but are not indexed.
        void Close(long end)
        {
            if (start < 0) return;
            totalBlocks++; differentBytes += end - start;
            if (blocks.Count < maximumIndexedBlocks) blocks.Add(new ByteDifferenceBlock(start, end - start));
            start = -1;
        }
        try
        {
            // x and y are file positions, which diverge after a gap; nextProbe is the display
            // offset before which FindShift is not retried.
            long x = 0, y = 0, nextProbe = 0;
            while (x < leftLength && y < rightLength)
            {
                token.ThrowIfCancellationRequested();
                int l = (int)Math.Min(ChunkSize, leftLength - x), r = (int)Math.Min(ChunkSize, rightLength - y);
                left.Position = x; right.Position = y;
                await left.ReadExactlyAsync(lb.AsMemory(0, l), token).ConfigureAwait(false);
                await right.ReadExactlyAsync(rb.AsMemory(0, r), token).ConfigureAwait(false);
                int i = 0, j = 0;
                // When aligning and more data follows, scanning stops ProbeSize before the chunk
                // end, so FindShift always sees a full window; the remaining bytes are reread in
                // the next chunk.
                int stopLeft = align && x + l < leftLength ? l - ProbeSize : l;
                int stopRight = align && y + r < rightLength ? r - ProbeSize : r;
                int aligned = Math.Min(l, r);
                // A fully equal chunk is skipped in one comparison. Without alignment this
                // consumes the whole chunk, so the byte loop below does not run.
                if (lb.AsSpan(0,aligned).SequenceEqual(rb.AsSpan(0,aligned))) { Close(offset); i=j=aligned; offset += aligned; }
                while (i < stopLeft && j < stopRight)
                {
                    if (lb[i] == rb[j]) Close(offset);
                    else
                    {
                        if (start < 0) start = offset;
                        if (align && offset >= nextProbe && gaps.Count < maximumIndexedBlocks)
                        {
                            int shift = FindShift(lb.AsSpan(i, l - i), rb.AsSpan(j, r - j));
                            if (shift != 0)
                            {
                                int n = Math.Abs(shift); gaps.Add(new HexGap(offset, x + i, y + j, n, shift > 0));
                                // A positive shift skips extra right bytes, a negative one skips
                                // left bytes. The run stays open, so gap bytes also fall inside
                                // the difference block, and no bits are counted for them.
                                if (shift > 0) j += n; else i += n; unpaired += n; offset += n; continue;
                            }
                            // A failed probe is not retried for the next 256 display bytes.
                            nextProbe = offset + 256;
                        }
                        bits += System.Numerics.BitOperations.PopCount((uint)(lb[i] ^ rb[j]));
                    }
                    i++; j++; offset++;
                    // Eight matching bytes in a row with no open run re-enable probing at once.
                    if (align && start < 0 && i >= 8 && j >= 8 && nextProbe > offset && lb.AsSpan(i-8,8).SequenceEqual(rb.AsSpan(j-8,8))) nextProbe = offset;
                }
                // Each side advances by what it consumed, so a gap makes the next reads start at
                // different positions.
                x += i; y += j;
                progress?.Report(new OperationProgress("扫描二进制差异", Math.Max(x, y), total));
            }
            if (x < leftLength || y < rightLength) { if (start < 0) start = offset; }
            // Once one file ends, only one side has bytes left; these count as unpaired and extend
            // the display length.
            unpaired += Math.Max(leftLength - x, rightLength - y); offset += Math.Max(leftLength - x, rightLength - y);
            Close(offset);
            progress?.Report(new OperationProgress("扫描二进制差异", total, total));
            return new HexCompareResult(blocks, leftLength, rightLength, totalBlocks > blocks.Count)
            {
                TotalBlocks = totalBlocks, DifferentBytes = differentBytes, DifferentBits = bits, UnpairedBytes = unpaired,
                Gaps = gaps, DisplayLength = offset
            };
        }
        finally { ArrayPool<byte>.Shared.Return(lb); ArrayPool<byte>.Shared.Return(rb); }
    }

    static int FindShift(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        a = a[..Math.Min(a.Length, ProbeSize)]; b = b[..Math.Min(b.Length, ProbeSize)];
        int w = Math.Min(16, Math.Min(a.Length, b.Length));
        if (w < 4)
        {
            // 短尾只判直接后缀错位。
            if (Math.Abs(a.Length - b.Length) > 4096) return 0;
            // For example, with a 3-byte tail on the left and 10 bytes on the right ending in the
            // same 3 bytes, the result is 7, and 7 right bytes are skipped.
            if (b.Length > a.Length && b.EndsWith(a)) return b.Length - a.Length;
            if (a.Length > b.Length && a.EndsWith(b)) return b.Length - a.Length;
            return 0;
        }
        int fromB = b.IndexOf(a[..w]), fromA = a.IndexOf(b[..w]);
        if (fromB < 0 && fromA < 0) return 0;
        // If the bytes after the first agree where they are, the mismatch is a single changed
        // byte, not a shift.
        if (a.Slice(1, w - 1).SequenceEqual(b.Slice(1, w - 1))) return 0;
        // Both indexes are positive here because the first bytes differ. The nearer match wins and
        // a tie goes to the left side; for example, fromA 3 and fromB 7 give -3.
        return fromA >= 0 && (fromB <= 0 || fromB >= fromA) ? -fromA : fromB;
    }

    public async ValueTask<HexRow> ReadRowAsync(string path, long offset, int bytesPerRow, CancellationToken token)
    {
        if (offset < 0 || bytesPerRow is not (8 or 16 or 32)) throw new ArgumentOutOfRangeException();
        byte[] row = ArrayPool<byte>.Shared.Rent(bytesPerRow);
        try
        {
            await using var input = Open(path);
            // An offset at or past the end yields an empty row rather than an error.
            if (offset >= input.Length) return new HexRow(offset, "", "", 0);
            input.Seek(offset, SeekOrigin.Begin);
            // One read may return fewer bytes than asked; the row shows only the bytes read.
            int read = await input.ReadAsync(row.AsMemory(0, (int)Math.Min(bytesPerRow, input.Length - offset)), token).ConfigureAwait(false);
            var hex = new StringBuilder(); var ascii = new StringBuilder();
            for (int i = 0; i < read; i++)
            {
                if (i > 0) hex.Append(' ');
                hex.Append(row[i].ToString("X2"));
                ascii.Append(row[i] is >= 32 and <= 126 ? (char)row[i] : '.');
            }
            return new HexRow(offset, hex.ToString(), ascii.ToString(), read);
        }
        finally { ArrayPool<byte>.Shared.Return(row); }
    }
    /// <summary>
    /// Read-only, but other handles may still write the file during a compare.
    /// </summary>
    static FileStream Open(string p) => new(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, ChunkSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
}
