/*
 * Copies each gray row into the first plane of the YUV layout and fills every later plane with the
 * given chroma bytes. The layout calculator supplies both layouts: offsets, strides and plane
 * order. Size or format mismatches throw ArgumentException before any copy.
 */
using PrismLoupe.Core.Imaging;

namespace PrismLoupe.Processing.Color;

/// <summary>Builds a YUV image from a gray image and fills its chroma planes with a constant color.</summary>
public sealed class YuvFrameBuilder
{
    private readonly IFrameLayoutCalculator _calculator;

    /// <summary>Initializes a builder with the shared layout calculator.</summary>
    public YuvFrameBuilder(IFrameLayoutCalculator calculator)
    {
        _calculator = calculator;
    }

    /// <summary>Creates a one-frame YUV payload from one GrayU8 frame.</summary>
    public byte[] Fill(
        ReadOnlySpan<byte> grayFrame,
        ImageSpec graySpec,
        ImageSpec yuvSpec,
        byte u = 128,
        byte v = 128)
    {
        if (graySpec.PixelFormat != PixelFormatId.GrayU8
            || graySpec.Width != yuvSpec.Width
            || graySpec.Height != yuvSpec.Height)
        {
            throw new ArgumentException("Input must be matching GrayU8.");
        }

        var gray = _calculator.Calculate(graySpec);
        var yuv = _calculator.Calculate(yuvSpec);
        // The YUV size must fit in an int, because the result is a single byte array indexed by
        // int.
        if (grayFrame.Length != gray.FrameSizeBytes || yuv.FrameSizeBytes > int.MaxValue)
        {
            throw new ArgumentException("Invalid frame size.");
        }

        // A new array starts zeroed, so any stride padding after each row's active bytes stays
        // zero.
        var result = new byte[(int)yuv.FrameSizeBytes];
        var grayPlane = gray.Planes[0];
        var imagePlane = yuv.Planes[0];
        for (var y = 0; y < graySpec.Height; y++)
        {
            // The offset is the plane offset plus the row number times the stride. For example,
            // row 2 with offset 0 and stride 8 starts at byte 16. The checked cast throws
            // OverflowException if it leaves int range.
            var source = checked((int)(grayPlane.OffsetBytes + (long)y * grayPlane.RowStrideBytes));
            var destination = checked((int)(imagePlane.OffsetBytes + (long)y * imagePlane.RowStrideBytes));
            grayFrame.Slice(source, graySpec.Width).CopyTo(result.AsSpan(destination, graySpec.Width));
        }

        foreach (var plane in yuv.Planes.Skip(1))
        {
            for (var y = 0; y < plane.HeightSamples; y++)
            {
                var row = result.AsSpan(
                    checked((int)(plane.OffsetBytes + (long)y * plane.RowStrideBytes)),
                    plane.ActiveRowBytes);
                if (plane.Component == PlaneComponent.ChromaU) { row.Fill(u); continue; }
                if (plane.Component == PlaneComponent.ChromaV) { row.Fill(v); continue; }
                // Any component other than U or V is written in pairs: ChromaUv puts u first,
                // and every other component puts v first.
                for (var i = 0; i < row.Length; i += 2)
                {
                    row[i] = plane.Component == PlaneComponent.ChromaUv ? u : v;
                    row[i + 1] = plane.Component == PlaneComponent.ChromaUv ? v : u;
                }
            }
        }
        return result;
    }
}
