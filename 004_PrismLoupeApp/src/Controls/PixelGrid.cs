/*
 * Draws pixel boundaries over the Image that shares its panel once one pixel spans at least eight
 * screen pixels. It follows the image's RenderTransform; Refresh redraws after a zoom or pan.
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
        if (Parent is not Panel panel || panel.Children.OfType<Image>().FirstOrDefault() is not { Source: BitmapSource bitmap } image) return;
        var matrix = image.RenderTransform.Value;
        var scale = matrix.M11;
        if (scale < 8) return;
        // Only boundaries inside the pane are drawn: columns from the first visible pixel to the
        // last, each at offset + index × scale.
        int left = Math.Max(0, (int)Math.Floor(-matrix.OffsetX / scale)), right = Math.Min(bitmap.PixelWidth, (int)Math.Ceiling((panel.ActualWidth - matrix.OffsetX) / scale));
        int top = Math.Max(0, (int)Math.Floor(-matrix.OffsetY / scale)), bottom = Math.Min(bitmap.PixelHeight, (int)Math.Ceiling((panel.ActualHeight - matrix.OffsetY) / scale));
        for (var x = left; x <= right; x++)
            context.DrawLine(Line, new Point(matrix.OffsetX + x * scale, matrix.OffsetY + top * scale), new Point(matrix.OffsetX + x * scale, matrix.OffsetY + bottom * scale));
        for (var y = top; y <= bottom; y++)
            context.DrawLine(Line, new Point(matrix.OffsetX + left * scale, matrix.OffsetY + y * scale), new Point(matrix.OffsetX + right * scale, matrix.OffsetY + y * scale));
    }

    private static Pen CreateLine()
    {
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(0x60, 0x80, 0x80, 0x80)), 1);
        pen.Freeze();
        return pen;
    }
}
