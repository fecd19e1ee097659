/*
 * Code-behind for the main shell window. It routes dropped or pasted files to the page, tool or
 * picker that should receive them, and it keeps a single instance each of the histogram,
 * file-compare and side-by-side windows. It also rescales the home tool tiles by size tier and
 * animates the sidebar between open and collapsed. Drag-drop and Ctrl+V both end in
 * OpenFilesAsync, which tries the possible receivers in a fixed priority order. Each child
 * window's own Closed handler clears its field, so the next request builds a fresh window.
 */
using PrismLoupe.App.Services;
using PrismLoupe.App.ViewModels;
using PrismLoupe.App.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PrismLoupe.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Logical sidebar state, flipped as soon as a toggle starts rather than when the animation
    /// ends.
    /// </summary>
    private bool _sidebarVisible = true;
    /// <summary>
    /// True while the width animation runs; toggle clicks are ignored until its Completed handler
    /// clears it.
    /// </summary>
    private bool _sidebarAnimating;
    /// <summary>
    /// Each of these three fields holds the open child window, or null once that window has closed.
    /// </summary>
    private HistogramWindow? _histogram;
    private CompareView? _fileComparison;
    private SideBySideWindow? _comparison;
    /// <summary>
    /// Last applied home size tier (0 to 2). Starting at -1 makes the first SizeChanged always
    /// write the resources.
    /// </summary>
    private int _homeSize = -1;

    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();
        // Other handlers cast DataContext back to MainWindowViewModel, so they rely on this
        // assignment.
        DataContext = viewModel;
        PreviewKeyDown += OnPasteFiles;
        viewModel.HistogramRequested += ShowHistogram;
        viewModel.ImageCompareRequested += ShowComparison;
        viewModel.FileCompareRequested += ShowFileComparison;
        // Unsubscribing on Closed stops the view model from calling into a closed window.
        Closed += (_, _) =>
        {
            viewModel.HistogramRequested -= ShowHistogram;
            viewModel.ImageCompareRequested -= ShowComparison;
            viewModel.FileCompareRequested -= ShowFileComparison;
        };
    }

    private void HomeTools_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Both width and height must reach a threshold. For example, 1100×700 fails the 1280 width
        // test but passes 980×620, giving tier 1.
        var size = e.NewSize.Width >= 1280 && e.NewSize.Height >= 780
            ? 2
            : e.NewSize.Width >= 980 && e.NewSize.Height >= 620
                ? 1
                : 0;
        // Resources are rewritten only when the tier changes, not on every resize.
        if (size == _homeSize)
            return;

        _homeSize = size;
        // These are the ItemsControl's resources, which the tile template reads through
        // DynamicResource, so replacing them restyles the existing tiles. At tier 2: title 17,
        // body 15, icon 20, padding 22,8,22,8.
        var resources = ((FrameworkElement)sender).Resources;
        resources["HomeHeadingSize"] = 16.0 + size;
        resources["HomeTitleSize"] = 15.0 + size;
        resources["HomeBodySize"] = 13.0 + size;
        resources["HomeIconSize"] = 16.0 + size * 2;
        resources["HomePadding"] = new Thickness(12 + size * 5, 6 + size, 12 + size * 5, 6 + size);
        resources["HomeSummaryMargin"] = new Thickness(0, 4 + size * 2, 0, 0);
    }

    /// <summary>
    /// Creates the histogram window once, bound to the viewer view model. Later calls only restore
    /// it and bring it forward.
    /// </summary>
    internal void ShowHistogram()
    {
        if (_histogram is null)
        {
            _histogram = new HistogramWindow(((MainWindowViewModel)DataContext).Viewer) { Owner = this };
            _histogram.Closed += (_, _) => _histogram = null;
            _histogram.Show();
        }

        if (_histogram.WindowState == WindowState.Minimized)
            _histogram.WindowState = WindowState.Normal;
        _histogram.Activate();
    }

    private void ShowFileComparison(CompareMode mode)
    {
        var model = ((MainWindowViewModel)DataContext).Compare;
        // The mode is set on the shared Compare model on every call, so a request while the window
        // is open switches that window's mode.
        model.Mode = mode;
        if (_fileComparison is null)
        {
            _fileComparison = new CompareView { Owner = this, DataContext = model };
            _fileComparison.Closed += (_, _) => _fileComparison = null;
            _fileComparison.Show();
        }
        if (_fileComparison.WindowState == WindowState.Minimized)
            _fileComparison.WindowState = WindowState.Maximized;
        _fileComparison.Activate();
    }

    private void ShowComparison()
    {
        var main = (MainWindowViewModel)DataContext;
        // The current viewer file seeds the comparison only when the window is newly created and
        // the viewer has a loaded bitmap. Otherwise an empty list is passed and the call just
        // brings the existing window forward.
        var paths = _comparison is null && main.IsViewerPage && main.Viewer.Bitmap is not null
            ? new[] { main.Viewer.FilePath }
            : Array.Empty<string>();
        Compare(main.Viewer, paths);
    }

    private void Compare_OnClick(object sender, RoutedEventArgs e)
    {
        // When a comparison is already open, no file dialog is shown.
        if (_comparison is not null)
        {
            ShowComparison();
            return;
        }
        var main = (MainWindowViewModel)DataContext;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = MediaFile.Filter,
            AddExtension = false,
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) != true)
            return;
        IEnumerable<string> paths = dialog.FileNames;
        // A single picked file is paired with the file already shown in the viewer, so the
        // comparison has two sides. Several picked files are used on their own.
        if (main.IsViewerPage && main.Viewer.Bitmap is not null && dialog.FileNames.Length == 1)
            paths = paths.Prepend(main.Viewer.FilePath);
        Compare(main.Viewer, paths);
    }

    /// <summary>
    /// Creates or reuses the side-by-side window, then appends the paths without starting playback.
    /// </summary>
    private void Compare(ViewerViewModel viewer, IEnumerable<string> paths)
    {
        if (_comparison is null)
        {
            _comparison = new SideBySideWindow(viewer) { Owner = this };
            _comparison.Closed += (_, _) => _comparison = null;
            _comparison.Show();
        }
        if (_comparison.WindowState == WindowState.Minimized)
            _comparison.WindowState = WindowState.Maximized;
        _comparison.Activate();
        _comparison.AddFiles(paths, replaceLeft: false);
    }

    /// <summary>
    /// Lets another window accept drops through the same handlers. Files_OnDrop closes that window
    /// when it is the drop's sender.
    /// </summary>
    internal void EnablePreviewDrop(Window preview)
    {
        preview.AllowDrop = true;
        preview.PreviewDragEnter += Files_OnDragOver;
        preview.PreviewDragOver += Files_OnDragOver;
        preview.PreviewDrop += Files_OnDrop;
    }

    private void Files_OnDragOver(object sender, DragEventArgs e)
    {
        // Non-file data leaves the drop effect unset and the event unhandled.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;

        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private async void Files_OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped)
            return;

        // Paths that no longer exist as a file or folder are dropped. If none remain, the event
        // stays unhandled.
        var paths = dropped.Where(path => File.Exists(path) || Directory.Exists(path)).ToArray();
        if (paths.Length == 0)
            return;

        e.Handled = true;
        var main = (MainWindowViewModel)DataContext;

        if (sender is Window popup && popup != this)
            popup.Close();

        PathPickerControl? target = null;
        // Walks up from the element under the cursor. On the overlay page, a single existing file
        // dropped on an OverlayCanvas goes straight to the overlay, on the side picked from the
        // drop position. Otherwise the nearest PathPickerControl ancestor becomes the target.
        for (DependencyObject? current = e.OriginalSource as Visual; current is Visual; current = VisualTreeHelper.GetParent(current))
        {
            if (main.IsOverlayPage && current is OverlayCanvas canvas && paths.Length == 1 && File.Exists(paths[0]))
            {
                await main.Overlay.SetFilesAsync(paths, canvas.DropSide(e.GetPosition(canvas)));
                return;
            }
            if (current is PathPickerControl picker)
            {
                target = picker;
                break;
            }
        }

        await OpenFilesAsync(main, paths, target);
    }

    private async void OnPasteFiles(object sender, KeyEventArgs e)
    {
        // Only exact Ctrl+V counts, so Ctrl+Shift+V is ignored. When a TextBox has focus, normal
        // text paste is left alone.
        if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control || Keyboard.FocusedElement is TextBox)
            return;
        var main = (MainWindowViewModel)DataContext;
        if (main.CurrentContent is TaskCenterViewModel or AboutViewModel or SettingsViewModel)
            return;

        var paths = PathInput.ClipboardFiles(includeFolders: true);
        if (paths.Length == 0)
            return;

        e.Handled = true;
        await OpenFilesAsync(main, paths, target: null);
    }

    /// <summary>
    /// The checks run in priority order and the first match wins. Save pickers ignore input. Any
    /// folder sends everything to comparison, even when mixed with files. The overlay page takes
    /// all files, using the picker's Tag as the side.
    /// </summary>
    private async Task OpenFilesAsync(MainWindowViewModel main, string[] files, PathPickerControl? target)
    {
        if (target?.IsSave == true)
            return;
        if (files.Any(Directory.Exists))
        {
            Compare(main.Viewer, files);
            return;
        }
        if (main.IsOverlayPage)
        {
            await main.Overlay.SetFilesAsync(files, target?.Tag as string);
            return;
        }
        // A picker only takes a single file. Pickers whose DataContext is the viewer fall through,
        // so the file opens in the viewer.
        if (target is not null && files.Length == 1 && target.DataContext is not ViewerViewModel)
        {
            target.SetFiles(files);
            return;
        }
        // An open math tool takes the whole drop.
        if (main.CurrentMathTool is { } math)
        {
            math.InputPaths = PathInput.Join(files);
            return;
        }
        if (files.Length >= 2)  // a multi-file drop or paste makes a comparison
        {
            Compare(main.Viewer, files);
            return;
        }
        // An open processing pane takes the drop as its input.
        if (main.CurrentProcessingTool is { } tool)
        {
            // A processing tool receives only the first file.
            tool.InputPath = files[0];
            return;
        }
        if (main.IsGeneratePage && main.Generation.Mode == Core.Generation.GenerationMode.DefaultImage)
        {
            main.Generation.DefaultImagePath = files[0];
            return;
        }
        // Everything else opens in the viewer.
        main.OpenFileCommand.Execute(null);
        // A running open is cancelled and awaited before FilePath changes, so the new path is not
        // set while the previous load is still in flight.
        var viewer = main.Viewer;
        if (viewer.OpenCommand.IsRunning)
        {
            viewer.OpenCommand.Cancel();
            if (viewer.OpenCommand.ExecutionTask is { } running)
                await running;
        }
        viewer.FilePath = files[0];
        await viewer.OpenCommand.ExecuteAsync(null);
    }

    private void RevealActivePage(object sender, System.Windows.Data.DataTransferEventArgs e)
    {
        // Because of NotifyOnTargetUpdated, this fires on every binding transfer. Only Tag changes
        // matter, and a true Tag scrolls that sidebar button into view.
        if (e.Property != FrameworkElement.TagProperty)
            return;
        if (sender is Button { Tag: true, IsVisible: true } button)
            button.BringIntoView();
    }

    private void SidebarToggle_OnClick(object sender, RoutedEventArgs e)
    {
        if (_sidebarAnimating)
            return;

        _sidebarAnimating = true;
        var showing = !_sidebarVisible;
        _sidebarVisible = showing;

        // Starting from ActualWidth keeps the animation continuous from the current width.
        var fromWidth = SidebarPanel.ActualWidth;
        var toWidth = showing ? 236.0 : 0.0;

        // Swap content immediately so the press yields instant feedback.
        SidebarToggleButton.Content = showing ? "«" : "☰";
        SidebarToggleButton.ToolTip = showing ? "收起功能栏" : "展开功能栏";
        SidebarToggleButton.Margin = showing ? new Thickness(-42, 23, 0, 0) : new Thickness(10, 30, 0, 0);

        // The wider left margin when collapsed leaves room for the toggle button, which moves
        // inside the content area.
        var targetMargin = showing ? new Thickness(26, 22, 26, 18) : new Thickness(50, 22, 26, 18);

        var duration = TimeSpan.FromMilliseconds(230);
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };

        var widthAnim = new DoubleAnimation(fromWidth, toWidth, duration) { EasingFunction = ease };
        // FillBehavior.Stop releases the property when the animation ends. The Completed handler
        // then writes the final width and margin as local values. Without that handler, the
        // sidebar would snap back to its previous size.
        widthAnim.FillBehavior = FillBehavior.Stop;

        var marginAnim = new ThicknessAnimation(MainContentGrid.Margin, targetMargin, duration) { EasingFunction = ease };
        marginAnim.FillBehavior = FillBehavior.Stop;

        // Both animations share the same duration and easing, so the width animation's Completed
        // also finalizes the margin.
        widthAnim.Completed += (_, _) =>
        {
            SidebarPanel.Width = toWidth;
            MainContentGrid.Margin = targetMargin;
            _sidebarAnimating = false;
        };

        SidebarPanel.BeginAnimation(FrameworkElement.WidthProperty, widthAnim);
        MainContentGrid.BeginAnimation(FrameworkElement.MarginProperty, marginAnim);
    }
}
