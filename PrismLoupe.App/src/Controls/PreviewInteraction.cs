/*
 * Shared zoom and pixel-sampling input of the viewer page and the fullscreen viewer. The image sits
 * in a ScrollViewer and is scaled by its LayoutTransform from the view model's Zoom, so a zoom
 * change is followed by a layout pass and then a scroll that keeps the anchor point in place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PrismLoupe.App.ViewModels;

namespace PrismLoupe.App.Controls;

internal static class PreviewInteraction
{
    /// <summary>
    /// Runs before the zoom command changes Zoom: the viewport centre is kept as a fraction of the
    /// content and restored once the new layout is in place.
    /// </summary>
    public static void CenterPinAfterZoom(ScrollViewer viewport)
    {
        var x = (viewport.HorizontalOffset + viewport.ViewportWidth / 2) / Math.Max(1, viewport.ExtentWidth);
        var y = (viewport.VerticalOffset + viewport.ViewportHeight / 2) / Math.Max(1, viewport.ExtentHeight);
        viewport.Dispatcher.BeginInvoke(() =>
        {
            viewport.ScrollToHorizontalOffset(x * viewport.ExtentWidth - viewport.ViewportWidth / 2);
            viewport.ScrollToVerticalOffset(y * viewport.ExtentHeight - viewport.ViewportHeight / 2);
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Each wheel step multiplies or divides the zoom by 1.25 within 0.05–64; the image point under
    /// the pointer stays under it.
    /// </summary>
    public static void ZoomAtPointer(ScrollViewer viewport, Image image, MouseWheelEventArgs e)
    {
        if (image.DataContext is not ViewerViewModel vm || image.Source is null || viewport.Content is not UIElement content) return;
        e.Handled = true;
        var anchor = e.GetPosition(image);
        var pointer = e.GetPosition(viewport);
        vm.Zoom = Math.Clamp(e.Delta > 0 ? vm.Zoom * 1.25 : vm.Zoom / 1.25, 0.05, 64);
        viewport.UpdateLayout();
        var moved = image.TranslatePoint(anchor, content);
        viewport.ScrollToHorizontalOffset(moved.X - pointer.X);
        viewport.ScrollToVerticalOffset(moved.Y - pointer.Y);
    }

    /// <summary>
    /// Maps the pointer to a bitmap pixel and shows its values; pin toggles the locked readout.
    /// </summary>
    public static void Sample(Image image, MouseEventArgs e, bool pin)
    {
        if (image.DataContext is not ViewerViewModel vm || image.Source is not BitmapSource bitmap || image.ActualWidth <= 0) return;
        var point = e.GetPosition(image);
        var x = (int)Math.Floor(point.X * bitmap.PixelWidth / image.ActualWidth);
        var y = (int)Math.Floor(point.Y * bitmap.PixelHeight / image.ActualHeight);
        if (pin) vm.TogglePixelPin(x, y);
        else vm.UpdatePixelInfo(x, y);
    }
}
