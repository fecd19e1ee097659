/*
 * The native frame bytes behind a rendered bitmap, so readouts and ROI histograms can use source
 * values instead of display colours. Bitmaps are frozen, so the link lives in a weak table that
 * drops it when the bitmap is collected.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Processing.Color;
using PrismLoupe.Processing.Numeric;

namespace PrismLoupe.App.Controls;

public sealed class PixelSource(byte[] data, ImageSpec spec, FrameLayout layout, YuvView channel)
{
    private static readonly ConditionalWeakTable<BitmapSource, PixelSource> Sources = new();

    public byte[] Data { get; } = data;
    public ImageSpec Spec { get; } = spec;
    public FrameLayout Layout { get; } = layout;
    public YuvView Channel { get; } = channel;

    public static void Attach(BitmapSource bitmap, PixelSource source) => Sources.AddOrUpdate(bitmap, source);

    public static PixelSource? Get(BitmapSource bitmap) => Sources.TryGetValue(bitmap, out var source) ? source : null;

    /// <summary>
    /// Gray frames give the decoded sample at (x, y); YUV frames give Y, U and V, followed by the
    /// chroma position when chromaPosition is set.
    /// </summary>
    public string Read(int x, int y, bool chromaPosition)
    {
        var plane = Layout.Planes[0];
        if (plane.Component == PlaneComponent.Gray)
        {
            var offset = checked((int)(plane.OffsetBytes + (long)y * plane.RowStrideBytes + (long)x * plane.BytesPerSample));
            return $"Gray={NumericPixelCodec.Decode(Data.AsSpan(offset), Spec)}";
        }
        var (luma, u, v, chromaX, chromaY) = YuvConverter.ReadPixel(Data, Spec, Layout, x, y);
        return chromaPosition ? $"Y={luma} U={u} V={v}  UV({chromaX}, {chromaY})" : $"Y={luma} U={u} V={v}";
    }
}
