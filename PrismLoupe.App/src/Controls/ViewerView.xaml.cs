/*
 * Code-behind for the frame viewer that turns slider, button, wheel and drag input into view-model
 * calls, zoom changes and scroll offsets. Slider changes are debounced through a timer before the
 * jump command runs. A left-button press records a pan anchor that mouse moves use until release.
 * Toggling the bottom analysis panel resizes its grid rows and recomputes the total layout height,
 * so the page scrolls rather than shrinking the image.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PrismLoupe.App.Controls;

public partial class ViewerView : UserControl
{
    /// <summary>
    /// Set while the immersive window is open; its Closed handler clears it, so a later click
    /// creates a new window instead of activating a closed one.
    /// </summary>
    private ImmersiveViewerWindow? _immersiveWindow;
    /// <summary>
    /// Each qualifying slider change restarts this timer, so the jump runs once, 140 ms after the
    /// last change.
    /// </summary>
    private readonly DispatcherTimer _sliderTimer = new() { Interval = TimeSpan.FromMilliseconds(140) };
    private Point _panStart;
    private double _horizontalStart;
    private double _verticalStart;
    private bool _panning;
    private GridLength _bottomPanelHeight = new(285);

    public ViewerView()
    {
        InitializeComponent();
        _sliderTimer.Tick += (_, _) =>
        {
            _sliderTimer.Stop();
            if (DataContext is ViewModels.ViewerViewModel viewModel && viewModel.JumpCommand.CanExecute(null))
                viewModel.JumpCommand.Execute(null);
        };
    }

    private void FrameSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Changes made while the slider is not captured, focused or under the pointer return early
        // and start no jump.
        if (!IsLoaded || sender is not (Slider { IsMouseCaptureWithin: true } or Slider { IsKeyboardFocusWithin: true } or Slider { IsMouseOver: true }))
            return;
        _sliderTimer.Stop();
        _sliderTimer.Start();
    }

    private void FrameBox_OnKeyDown(object sender, KeyEventArgs e)
    {
        // Enter writes the typed number to the view model before jumping to it.
        if (e.Key != Key.Enter || DataContext is not ViewModels.ViewerViewModel viewModel) return;
        ((TextBox)sender).GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (viewModel.JumpCommand.CanExecute(null)) viewModel.JumpCommand.Execute(null);
    }

    private void Fit_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.ViewerViewModel viewModel || PreviewImage.Source is null)
            return;
        // Example: a 1024x600 viewport and a 1920x1080 image give fitX 1000/1920 ≈ 0.52 and fitY
        // 576/1080 ≈ 0.53, so zoom becomes 0.52, inside the 0.05 to 64 clamp.
        var fitX = Math.Max(1, Viewport.ViewportWidth - 24) / PreviewImage.Source.Width;
        var fitY = Math.Max(1, Viewport.ViewportHeight - 24) / PreviewImage.Source.Height;
        viewModel.Zoom = Math.Clamp(Math.Min(fitX, fitY), 0.05, 64);
    }

    private void OpenImmersive_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.ViewerViewModel viewModel || viewModel.Bitmap is null)
        {
            MessageBox.Show("请先成功打开一帧图像。", "无法进入全屏", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (_immersiveWindow is not null) { _immersiveWindow.Activate(); return; }
        _immersiveWindow = new ImmersiveViewerWindow { DataContext = viewModel, Owner = Window.GetWindow(this) };
        _immersiveWindow.Closed += (_, _) => _immersiveWindow = null;
        // Preview drop is enabled on the new window only when its owner is the main window.
        if (_immersiveWindow.Owner is MainWindow main)
            main.EnablePreviewDrop(_immersiveWindow);
        _immersiveWindow.Show();
    }

    private void Histogram_OnClick(object sender, RoutedEventArgs e) => (Window.GetWindow(this) as MainWindow)?.ShowHistogram();

    private void OnViewportChanged(object sender, ScrollChangedEventArgs e) => PixelOverlay?.Refresh();

    private void CompareUv_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.ViewerViewModel { HasYuv: true } vm)
            return;
        if (vm.LoadedSource is not { } source || vm.DisplayedIndex < 0)
            return;
        var window = new SideBySideWindow(vm) { Owner = Window.GetWindow(this) };
        window.Show();
        window.CompareUv(source, vm.DisplayedIndex);
    }

    /// <summary>
    /// 用户手动选择缩放梯度后，立即以居中为锚点重新布局并修正滚动位置。
    /// </summary>
    private void Zoom_OnClick(object sender, RoutedEventArgs e) => PreviewInteraction.CenterPinAfterZoom(Viewport);

    /// <summary>
    /// 将滚轮缩放固定在鼠标执行滚轮操作时所在的图像位置，而不是锚定当前窗口中心。
    /// </summary>
    private void Viewport_OnMouseWheel(object sender, MouseWheelEventArgs e) => PreviewInteraction.ZoomAtPointer(Viewport, PreviewImage, e);

    private void Image_OnPin(object sender, MouseButtonEventArgs e) => PreviewInteraction.Sample(PreviewImage, e, pin: true);

    private void Image_OnLeave(object sender, MouseEventArgs e)
    {
        if (DataContext is ViewModels.ViewerViewModel vm) vm.UpdatePixelInfo(-1, -1);
    }

    private void Viewport_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _panning = true;
        // The press position and starting offsets form the pan anchor; capturing the mouse keeps
        // move and up events arriving when the pointer leaves the viewport.
        _panStart = e.GetPosition(Viewport);
        _horizontalStart = Viewport.HorizontalOffset;
        _verticalStart = Viewport.VerticalOffset;
        Viewport.CaptureMouse();
    }

    private void Viewport_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e) { _panning = false; Viewport.ReleaseMouseCapture(); }

    private void Viewport_OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_panning) return;
        var point = e.GetPosition(Viewport);
        // Offsets move opposite to the pointer: dragging 50 px right from the anchor scrolls 50 px
        // left, so the content follows the cursor.
        Viewport.ScrollToHorizontalOffset(_horizontalStart + _panStart.X - point.X);
        Viewport.ScrollToVerticalOffset(_verticalStart + _panStart.Y - point.Y);
    }

    private void PreviewImage_OnMouseMove(object sender, MouseEventArgs e) => PreviewInteraction.Sample(PreviewImage, e, pin: false);

    private void ViewerPageScroller_OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdateLayoutHeight();

    /// <summary>
    /// Example: scroller height 700 with MinHeight 500, an open panel of 285 and a splitter of 8
    /// gives 993; with both rows collapsed it gives 700.
    /// </summary>
    private void UpdateLayoutHeight() =>
        // 图像所在上方区域始终保留自身可用高度；底部分析面板作为额外增加的行展开，
        // 这样可以垂直滚动来查看它，而不是压缩图像预览。
        ViewerLayout.Height = Math.Max(ViewerLayout.MinHeight, ViewerPageScroller.ActualHeight)
            + BottomSplitterRow.Height.Value
            + BottomPanelRow.Height.Value;

    private void ToggleBottomPanel_OnClick(object sender, RoutedEventArgs e)
    {
        var show = BottomPanel.Visibility == Visibility.Collapsed;
        // The height is saved only when hiding a panel taller than 80, so reopening never restores
        // a height of 80 or less.
        if (!show && BottomPanelRow.ActualHeight > 80)
            _bottomPanelHeight = new GridLength(BottomPanelRow.ActualHeight);

        BottomPanel.Visibility = BottomSplitter.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        BottomSplitterRow.Height = new GridLength(show ? 8 : 0);
        BottomPanelRow.Height = show ? _bottomPanelHeight : new GridLength(0);
        BottomPanelButton.Tag = show ? "Open" : null;
        BottomPanelButton.ToolTip = show ? "收起分析面板" : "向下展开分析面板";
        // Layout height is recomputed after the rows change, then the page scrolls down to reveal
        // the opened panel or back to the top.
        UpdateLayoutHeight();
        if (show)
            ViewerPageScroller.ScrollToBottom();
        else
            ViewerPageScroller.ScrollToTop();
    }
}
