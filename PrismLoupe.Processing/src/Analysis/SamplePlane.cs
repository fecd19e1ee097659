/*
 * Splits a frame layout into one named plane per channel byte, then reads those planes from raw
 * frame bytes. List produces the planes. Extract copies one channel into a packed array.
 * AccumulateRgb and Accumulate add channel values from a region into histogram bins. Every byte
 * position comes from Offset, which combines the plane's byte offset, row stride, sample size and
 * the channel's byte offset within a sample.
 */
using PrismLoupe.Core.Imaging;
using PrismLoupe.Processing.Numeric;

namespace PrismLoupe.Processing.Analysis;

public sealed record SamplePlane(string Name, PlaneLayout Plane, int ComponentOffset = 0)
{
    public static IReadOnlyList<SamplePlane> List(FrameLayout layout)
    {
        var result = new List<SamplePlane>();
        foreach (var plane in layout.Planes)
        {
            var letters = plane.Component switch
            {
                PlaneComponent.Gray => "L",
                PlaneComponent.Red => "R",
                PlaneComponent.Green => "G",
                PlaneComponent.Blue => "B",
                PlaneComponent.Luma => "Y",
                PlaneComponent.ChromaU => "U",
                PlaneComponent.ChromaV => "V",
                PlaneComponent.ChromaUv => "UV",
                PlaneComponent.ChromaVu => "VU",
                PlaneComponent.PackedRgb => "RGB",
                PlaneComponent.PackedBgr => "BGR",
                PlaneComponent.PackedArgb => "ARGB",
                PlaneComponent.PackedRgba => "RGBA",
                PlaneComponent.PackedBgra => "BGRA",
                PlaneComponent.PackedAbgr => "ABGR",
                _ => throw new NotSupportedException(),
            };
            // Each letter is one byte position inside the sample, so for ARGB the letter index 2
            // gives the channel "R" at byte offset 2.
            for (var i = 0; i < letters.Length; i++)
            {
                result.Add(new SamplePlane(letters[i] == 'L' ? "Gray" : letters[i].ToString(),
                    plane, i));
            }
        }
        // "Gray" and "UV" are not found and get -1, so they sort first; OrderBy is stable, so
        // equal keys keep their plane order. BGR24 therefore comes out as R, G, B.
        return result.OrderBy(p => "YUVRGBA".IndexOf(p.Name, StringComparison.Ordinal)).ToArray();
    }

    public int Width => Plane.WidthSamples;
    public int Height => Plane.HeightSamples;

    /// <summary>
    /// Checked arithmetic throws OverflowException rather than wrapping for offsets beyond int
    /// range.
    /// </summary>
    private int Offset(int x, int y) => checked((int)Plane.OffsetBytes + y * Plane.RowStrideBytes
        + x * Plane.BytesPerSample + ComponentOffset);

    public byte[] Extract(ReadOnlySpan<byte> data, CancellationToken token)
    {
        // Gray planes keep every byte of a multi-byte sample. Every other component takes one byte
        // per sample.
        var stride = Plane.Component == PlaneComponent.Gray ? Plane.BytesPerSample : 1;
        var result = new byte[checked(Width * Height * stride)];
        for (var y = 0; y < Height; y++)
        {
            token.ThrowIfCancellationRequested();
            var source = Offset(0, y);
            var target = y * Width * stride;
            // A bulk row copy is used when samples are contiguous. Otherwise one byte is taken
            // every BytesPerSample bytes; for G in RGB24 that is offset 1, 4, 7 and so on.
            if (Plane.BytesPerSample == stride)
            {
                data.Slice(source, Width * stride).CopyTo(result.AsSpan(target));
                continue;
            }

            for (var x = 0; x < Width; x++)
            {
                result[target + x] = data[source];
                source += Plane.BytesPerSample;
            }
        }
        return result;
    }

    /// <summary>Single-pass R/G/B accumulation.</summary>
    public static void AccumulateRgb(ReadOnlySpan<byte> data, SamplePlane[] planes,
        int left, int top, int right, int bottom, long[][] bins, CancellationToken token)
    {
        // The list pattern needs exactly three planes named R, G, B in that order. The bins arrays
        // need at least 256 entries, and right and bottom are exclusive sample coordinates.
        if (planes is not [{ Name: "R" }, { Name: "G" }, { Name: "B" }])
            throw new ArgumentException("Expected channels in RGB order.", nameof(planes));

        var red = bins[0]; var green = bins[1]; var blue = bins[2];
        var step = planes[0].Plane.BytesPerSample;
        for (var y = top; y < bottom; y++)
        {
            token.ThrowIfCancellationRequested();
            var r = planes[0].Offset(left, y);
            var g = planes[1].Offset(left, y);
            var b = planes[2].Offset(left, y);
            for (var x = left; x < right; x++)
            {
                red[data[r]]++; green[data[g]]++; blue[data[b]]++;
                r += step; g += step; b += step;
            }
        }
    }

    public void Accumulate(ReadOnlySpan<byte> data, ImageSpec spec,
        int left, int top, int right, int bottom, long[] bins, CancellationToken token)
    {
        // The region is given in image pixels. Scale is the integer ratio between image and plane
        // size, for example 2 for half-width chroma.
        var scaleX = spec.Width / Width;
        var scaleY = spec.Height / Height;
        // This maps the exclusive pixel bound to an exclusive sample bound. For left 3, right 8
        // and scaleX 2, samples 1 to 3 are read.
        var rightSample = (right - 1) / scaleX + 1;
        var bottomSample = (bottom - 1) / scaleY + 1;
        var wide = Plane.Component == PlaneComponent.Gray
            && spec.PixelFormat != PixelFormatId.GrayU8;
        var black = wide ? NumericPixelCodec.Range(spec).Minimum : 0;
        // Subtraction binds tighter than the shift, so each value becomes (decoded − black) >>
        // shift. Depths above 16 bits are reduced to 16 bits, which sets the needed bin count.
        var shift = Math.Max(0, spec.EffectiveBitDepth - 16);
        for (var y = top / scaleY; y < bottomSample; y++)
        {
            token.ThrowIfCancellationRequested();
            var offset = Offset(left / scaleX, y);
            for (var x = left / scaleX; x < rightSample; x++)
            {
                var value = wide
                    ? (int)(NumericPixelCodec.Decode(data[offset..], spec) - black >> shift)
                    : data[offset];
                bins[value]++;
                offset += Plane.BytesPerSample;
            }
        }
    }
}
