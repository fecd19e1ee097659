/*
 * Closes the window on Esc and passes dropped files to the view model. Dropped paths are filtered
 * to existing files, and a drop on the overlay canvas also passes the side it landed on.
 */
namespace PrismLoupe.App.Controls;

using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using PrismLoupe.App.ViewModels;

/// <summary>Overlay window. Esc closes it.</summary>
public partial class ImmersiveOverlayWindow : Window
{
    public ImmersiveOverlayWindow()
    {
        InitializeComponent();
    }

    private void Window_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            this.Close();
        }
    }

    private async void Files_OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files)
        {
            return;
        }

        e.Handled = true;
        // If the drop target is not an OverlayCanvas, both canvas and side stay null, so the view
        // model receives a null side.
        OverlayCanvas? canvas = (e.OriginalSource as OverlayCanvas);
        var side = canvas?.DropSide(e.GetPosition(canvas));
        // Paths for which File.Exists is false, such as folders, are removed before the call.
        await ((OverlayViewModel)this.DataContext).SetFilesAsync([.. files.Where(File.Exists)], side);
    }
}
