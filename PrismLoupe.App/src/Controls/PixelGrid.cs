/*
 * Draws pixel boundaries over the Image that shares its panel once one pixel spans at least eight
 * screen pixels. It follows the image's transforms; Refresh redraws after a zoom or pan.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PrismLoupe.App.Controls;

public sealed class PixelGrid : FrameworkElement
{
    private static readonly Pen Line = CreateLine();

    public PixelGrid() => IsHitTestVisible = false;

    public void Refresh() => InvalidateVisual();

    protected override void OnRender(DrawingContext context)
    {
        if (Parent is not Panel panel || panel.Children.OfType<Image>().FirstOrDefault() is not { Source: BitmapSource bitmap } image || image.ActualWidth <= 0) return;
        // The image's own transforms (a pane's RenderTransform or the viewer's LayoutTransform)
        // give where pixel (0, 0) lands here and how wide one pixel is.
        var toGrid = image.TransformToVisual(this);
        var origin = toGrid.Transform(new Point());
        var scale = (toGrid.Transform(new Point(image.ActualWidth, 0)).X - origin.X) / bitmap.PixelWidth;
        if (scale < 8) return;
        // Only boundaries inside the panel are drawn: columns from the first visible pixel to the
        // last, each at origin + index × scale.
        int left = Math.Max(0, (int)Math.Floor(-origin.X / scale)), right = Math.Min(bitmap.PixelWidth, (int)Math.Ceiling((panel.ActualWidth - origin.X) / scale));
        int top = Math.Max(0, (int)Math.Floor(-origin.Y / scale)), bottom = Math.Min(bitmap.PixelHeight, (int)Math.Ceiling((panel.ActualHeight - origin.Y) / scale));
        for (var x = left; x <= right; x++)
            context.DrawLine(Line, new Point(origin.X + x * scale, origin.Y + top * scale), new Point(origin.X + x * scale, origin.Y + bottom * scale));
        for (var y = top; y <= bottom; y++)
            context.DrawLine(Line, new Point(origin.X + left * scale, origin.Y + y * scale), new Point(origin.X + right * scale, origin.Y + y * scale));
    }

    private static Pen CreateLine()
    {
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(0x60, 0x80, 0x80, 0x80)), 1);
        pen.Freeze();
        return pen;
    }
}
