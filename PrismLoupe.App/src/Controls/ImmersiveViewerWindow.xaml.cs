/*
 * Handles mouse and keyboard input for the fullscreen viewer, working with the ViewerViewModel
 * taken from DataContext. A left-drag on the viewport pans its scroll offsets. The two floating
 * panels are dragged by their handles. Each drag stores its start pointer and start offsets in
 * fields and holds mouse capture until the button is released. Wheel zoom, the zoom button and
 * pixel sampling are handed to PreviewInteraction. Moving the slider restarts a timer whose tick
 * runs the jump command once. Panels get default positions after load, and again before a drag if
 * they still have none.
 */
namespace PrismLoupe.App.Controls;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrismLoupe.App.ViewModels;
using System.Windows.Threading;

/// <summary>Fullscreen viewer.</summary>
public partial class ImmersiveViewerWindow : Window
{
    /// <summary>
    /// Pointer and panel position at mouse-down. Each move adds the pointer's offset from this
    /// start to the stored position, so the panel follows the pointer without drift.
    /// </summary>
    private Point _dragStart;
    private double _panelLeft;
    private double _panelTop;
    private bool _dragging;
    /// <summary>
    /// Separate start state for the playback panel, so the two panel drags never share fields.
    /// </summary>
    private Point _playbackDragStart;
    private double _playbackLeft;
    private double _playbackTop;
    private bool _playbackDragging;
    /// <summary>
    /// Pointer and scroll offsets at the start of a pan. The offsets move opposite to the pointer,
    /// so the content follows the hand.
    /// </summary>
    private Point _panStart;
    private double _horizontalStart;
    private double _verticalStart;
    private bool _panning;

    /// <summary>
    /// Debounce timer. Every user slider change restarts it, so JumpCommand fires only after the
    /// value has rested for 140 ms. For example, five changes 50 ms apart produce a single jump.
    /// </summary>
    private readonly DispatcherTimer _sliderTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(140)
    };

    public ImmersiveViewerWindow()
    {
        InitializeComponent();
        _sliderTimer.Tick += (_, _) =>
        {
            // Stopping first makes each tick a one-shot run.
            _sliderTimer.Stop();
            if (this.DataContext is ViewerViewModel vm && vm.JumpCommand.CanExecute(null))
            {
                vm.JumpCommand.Execute(null);
            }
        };
        // Posting at Loaded priority lets layout first set ActualWidth and ActualHeight, which the
        // default positions are derived from.
        this.Loaded += (_, _) => this.Dispatcher.BeginInvoke(this.PlaceFloatingPanels, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// A NaN coordinate means the panel has no placement yet. Setting Left and Top and clearing
    /// Right or Bottom switches it to explicit Left/Top, the values the drag handlers read and
    /// MovePanel writes.
    /// </summary>
    private void PlaceFloatingPanels()
    {
        if (double.IsNaN(Canvas.GetLeft(this.FloatingPanel)))
        {
            // Right-aligns the panel with a 20 px margin, never placing it left of x = 20. For
            // example, a 1280 canvas and a Width of 300 give 960.
            Canvas.SetLeft(this.FloatingPanel, Math.Max(20, this.FloatingCanvas.ActualWidth - this.FloatingPanel.Width - 20));
            Canvas.SetTop(this.FloatingPanel, 62);
            Canvas.SetRight(this.FloatingPanel, double.NaN);
        }

        if (double.IsNaN(Canvas.GetTop(this.PlaybackPanel)))
        {
            // Centers the panel horizontally, 18 px above the bottom, clamped at 0. For example, a
            // 1280x720 canvas and a 600x80 panel give left 340 and top 622.
            Canvas.SetLeft(this.PlaybackPanel, Math.Max(0, (this.FloatingCanvas.ActualWidth - this.PlaybackPanel.ActualWidth) / 2));
            Canvas.SetTop(this.PlaybackPanel, Math.Max(0, this.FloatingCanvas.ActualHeight - this.PlaybackPanel.ActualHeight - 18));
            Canvas.SetBottom(this.PlaybackPanel, double.NaN);
        }
    }

    private void Window_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            this.Close();
        }
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    private void Fit_OnClick(object sender, RoutedEventArgs e)
    {
        if (this.DataContext is not ViewerViewModel vm || this.FullImage.Source == null)
        {
            return;
        }

        // Keeps a 30 px margin and takes the smaller axis ratio so the whole image fits, clamped
        // to 0.05–64. For example, a 1030x630 viewport and a 2000x1000 source give min(0.5, 0.6) =
        // 0.5.
        var width = Math.Max(1, this.FullViewport.ViewportWidth - 30);
        var height = Math.Max(1, this.FullViewport.ViewportHeight - 30);
        vm.Zoom = Math.Clamp(Math.Min(width / this.FullImage.Source.Width, height / this.FullImage.Source.Height), 0.05, 64);
    }

    private void OnViewportChanged(object sender, ScrollChangedEventArgs e)
    {
        // Any change to the scroll offset or viewport size redraws the overlay against the new
        // view; the call is skipped while PixelOverlay is null.
        this.PixelOverlay?.Refresh();
    }

    private void CompareUv_OnClick(object sender, RoutedEventArgs e)
    {
        // The comparison requires YUV data, a loaded source and a displayed index of 0 or more.
        // The window is shown before CompareUv receives the source and index.
        if (this.DataContext is ViewerViewModel vm && vm.HasYuv && vm.LoadedSource is { } s && vm.DisplayedIndex >= 0)
        {
            var sbs = new SideBySideWindow(vm) { Owner = Window.GetWindow(this) };
            sbs.Show();
            sbs.CompareUv(s, vm.DisplayedIndex);
        }
    }

    private void Zoom_OnClick(object sender, RoutedEventArgs e)
    {
        PreviewInteraction.CenterPinAfterZoom(this.FullViewport);
    }

    // Wheel zoom stays anchored at the pointer.
    private void FullViewport_OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        PreviewInteraction.ZoomAtPointer(this.FullViewport, this.FullImage, e);
    }

    // Right-click pins the sampled pixel; leaving the image clears the readout.
    private void Image_OnPin(object sender, MouseButtonEventArgs e)
    {
        PreviewInteraction.Sample(this.FullImage, e, pin: true);
    }

    private void Image_OnLeave(object sender, MouseEventArgs e)
    {
        if (this.DataContext is ViewerViewModel vm)
        {
            // Passes -1, -1 as the coordinate that means no pixel.
            vm.UpdatePixelInfo(-1, -1);
        }
    }

    private void FullViewport_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        this._panning = true;
        this._panStart = e.GetPosition(this.FullViewport);
        this._horizontalStart = this.FullViewport.HorizontalOffset;
        this._verticalStart = this.FullViewport.VerticalOffset;
        // Capture keeps move and button-up events arriving here even if the pointer leaves the
        // viewport during the pan.
        this.FullViewport.CaptureMouse();
    }

    private void FullViewport_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        this._panning = false;
        this.FullViewport.ReleaseMouseCapture();
    }

    private void FullViewport_OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!this._panning)
        {
            return;
        }

        var position = e.GetPosition(this.FullViewport);
        // New offset is the start offset minus the pointer's movement. For example, a start of 400
        // and a pointer moving from x 100 to 160 give 340.
        this.FullViewport.ScrollToHorizontalOffset(this._horizontalStart + this._panStart.X - position.X);
        this.FullViewport.ScrollToVerticalOffset(this._verticalStart + this._panStart.Y - position.Y);
    }

    private void FullImage_OnMouseMove(object sender, MouseEventArgs e)
    {
        PreviewInteraction.Sample(this.FullImage, e, pin: false);
    }

    // Scrubbing the slider jumps to the frame, debounced so dragging stays fluid.
    private void FrameSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores value changes that do not come from the user: before load, or when the slider
        // has no mouse capture, keyboard focus or hover, such as when the value is set from code.
        if (!this.IsLoaded
            || (sender is not Slider { } slider)
            || (!slider.IsMouseCaptureWithin && !slider.IsKeyboardFocusWithin && !slider.IsMouseOver))
        {
            return;
        }

        // Stop then Start restarts the full 140 ms countdown.
        this._sliderTimer.Stop();
        this._sliderTimer.Start();
    }

    private void FloatingDragHandle_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Ensures Left and Top are explicit before they are read; a NaN start would make every
        // move compute NaN.
        this.PlaceFloatingPanels();
        this._dragging = true;
        this._dragStart = e.GetPosition(this.FloatingCanvas);
        this._panelLeft = Canvas.GetLeft(this.FloatingPanel);
        this._panelTop = Canvas.GetTop(this.FloatingPanel);
        this.FloatingDragHandle.CaptureMouse();
        // Marked handled so handlers higher up the tree do not also act on this press.
        e.Handled = true;
    }

    private void FloatingDragHandle_OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!this._dragging)
        {
            return;
        }

        var point = e.GetPosition(this.FloatingCanvas);
        // Start position plus the pointer's movement; MovePanel then clamps it inside the canvas.
        MovePanel(this.FloatingPanel, this._panelLeft + point.X - this._dragStart.X, this._panelTop + point.Y - this._dragStart.Y);
    }

    private void FloatingDragHandle_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        this._dragging = false;
        this.FloatingDragHandle.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void PlaybackDragHandle_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Same drag scheme as the tool panel, using the playback fields.
        this.PlaceFloatingPanels();
        this._playbackDragging = true;
        this._playbackDragStart = e.GetPosition(this.FloatingCanvas);
        this._playbackLeft = Canvas.GetLeft(this.PlaybackPanel);
        this._playbackTop = Canvas.GetTop(this.PlaybackPanel);
        this.PlaybackDragHandle.CaptureMouse();
        e.Handled = true;
    }

    private void PlaybackDragHandle_OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!this._playbackDragging)
        {
            return;
        }

        var point = e.GetPosition(this.FloatingCanvas);
        MovePanel(this.PlaybackPanel, this._playbackLeft + point.X - this._playbackDragStart.X, this._playbackTop + point.Y - this._playbackDragStart.Y);
    }

    private void PlaybackDragHandle_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        this._playbackDragging = false;
        this.PlaybackDragHandle.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void MovePanel(FrameworkElement panel, double left, double top)
    {
        // Clamps each axis to [0, canvas size − panel size] so the panel stays fully visible. The
        // inner Max(0, …) pins the panel at 0 when it is larger than the canvas. For example, a
        // 1000 canvas, a 300 panel and left 850 give 700.
        Canvas.SetLeft(panel, Math.Clamp(left, 0, Math.Max(0, this.FloatingCanvas.ActualWidth - panel.ActualWidth)));
        Canvas.SetTop(panel, Math.Clamp(top, 0, Math.Max(0, this.FloatingCanvas.ActualHeight - panel.ActualHeight)));
    }
}
