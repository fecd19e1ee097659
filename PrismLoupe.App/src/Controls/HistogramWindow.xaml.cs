/*
 * Charts how the sample values of the viewer's loaded source are spread over a chosen channel,
 * frame set and image region. Viewer frame changes, option changes and region edits all call
 * QueueScan, which cancels any scan in flight and starts a 70 ms timer. The timer's Tick runs
 * Scan, which counts frames on a worker thread and then publishes the series, statistics and plot
 * on the UI thread. The preview's zoom and pan live in _scale, _offsetPixels and _fit, and
 * UpdateTransform turns them into the Area transform. While _ready is false, which is during
 * UpdateSource and after closing, scans, option handlers and redraws do nothing.
 */
using PrismLoupe.App.ViewModels;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Processing.Analysis;
using PrismLoupe.Processing.Numeric;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PrismLoupe.App.Controls;

public partial class HistogramWindow : Window
{
    /// <summary>
    /// Shown whenever no region is selected, both on reset and on a new source.
    /// </summary>
    private const string AreaHint = "滚轮缩放 · 右键拖动平移 · Shift 拖动框选";
    private readonly ViewerViewModel _viewer;
    /// <summary>
    /// Works as a coalescing delay: QueueScan starts the timer only if it is not already running,
    /// so a burst of changes produces a single Scan about 70 ms after the first one.
    /// </summary>
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(70)
    };

    private FileSource? _source;
    /// <summary>
    /// Token source of the newest scan. A finished scan checks by reference whether it is still
    /// this one before touching shared UI state.
    /// </summary>
    private CancellationTokenSource? _scan;
    /// <summary>
    /// Selected region in image pixels. Empty means the whole image.
    /// </summary>
    private Int32Rect _roi;
    private RoiSelection? _selection;
    /// <summary>
    /// Button that started the current pan, or null when no pan is active. EndCapture clears it
    /// when Viewport loses capture.
    /// </summary>
    private MouseButton? _panButton;
    /// <summary>
    /// Becomes true once the pointer has moved at least 3 px. A right click that never reaches it
    /// clears the region instead of panning.
    /// </summary>
    private bool _panned;
    private Point _panStart;
    /// <summary>
    /// Viewport-pixel position of the image's top-left corner.
    /// </summary>
    private Vector _offsetPixels;
    /// <summary>
    /// Viewport pixels per image pixel.
    /// </summary>
    private double _scale;
    /// <summary>
    /// While true, UpdateTransform snaps the scale back to fit the viewport.
    /// </summary>
    private bool _fit = true;
    private IReadOnlyList<SamplePlane> _planes = Array.Empty<SamplePlane>();
    private HistogramSeries[] _series = Array.Empty<HistogramSeries>();
    /// <summary>
    /// Maps a bin index to a sample value as _offset + bin * _step, for stats, plot and CSV alike.
    /// </summary>
    private long _offset, _step;
    private bool _ready;

    public HistogramWindow(ViewerViewModel viewer)
    {
        InitializeComponent();
        DataContext = _viewer = viewer;
        Plot.Readout += text => Hover.Text = text;
        Plot.RangeChanged += text => RangeLabel.Text = text;
        _timer.Tick += Scan;
        _viewer.PropertyChanged += FrameChanged;
        // Unhooks from the viewer so its events no longer reach the closed window, and stops any
        // pending or running scan.
        Closed += (_, _) =>
        {
            _ready = false;
            _viewer.PropertyChanged -= FrameChanged;
            _timer.Stop();
            _scan?.Cancel();
        };
        UpdateSource();
    }

    private void FrameChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ViewerViewModel.Bitmap))
            return;
        FrameNumber.Text = $"{_viewer.DisplayedIndex + 1} / {_source?.CompleteFrameCount}";
        // A new source or a cleared bitmap needs a full reset. A new frame of the same source only
        // rescans for the current-frame scope, since other scopes cover fixed frames, or when
        // nothing has been computed yet.
        if (_source != _viewer.LoadedSource || _viewer.Bitmap is null)
            UpdateSource();
        else if (Scope.SelectedIndex == 0 || _series.Length == 0)
            QueueScan();
    }

    private void UpdateSource()
    {
        // Setting the channel list, selection and frame boxes below raises OptionsChanged; with
        // _ready false those are ignored, and a single QueueScan runs at the end.
        _ready = false;
        // Releases drag captures so no pan or selection continues onto the new image with the old
        // geometry.
        if (Area.IsMouseCaptured)
            Area.ReleaseMouseCapture();
        if (Viewport.IsMouseCaptured)
            Viewport.ReleaseMouseCapture();

        _source = _viewer.LoadedSource;
        FrameNav.Visibility = Scope.Visibility =
            _source is not null && _source.CompleteFrameCount > 1 ? Visibility.Visible : Visibility.Collapsed;
        FrameNumber.Text = $"{_viewer.DisplayedIndex + 1} / {_source?.CompleteFrameCount}";
        if (Scope.Visibility == Visibility.Collapsed)
        {
            Scope.SelectedIndex = 0;
            RangeBox.Visibility = Visibility.Collapsed;
        }

        _fit = true;
        SelectTool.IsChecked = true;
        UpdateTransform();

        _series = Array.Empty<HistogramSeries>();
        Plot.SetData(_series, 0, 1, false);
        RgbLegend.Visibility = Visibility.Collapsed;
        Stats.ToolTip = null;
        Stats.Text = _source is null ? "打开图片或拖入文件" : "正在读取…";
        Heading.Text = "样本分布";
        Message.Text = Hover.Text = "";
        _roi = Int32Rect.Empty;
        Selection.Visibility = Visibility.Collapsed;
        AreaLabel.Text = AreaHint;

        _planes = _source is not null
            ? SamplePlane.List(_source.FrameLayout)
            : Array.Empty<SamplePlane>();
        var names = _planes.Select(p => p.Name).ToList();
        // When the first three planes are R, G, B, a combined entry goes first and becomes the
        // default, e.g. R,G,B,A gives RGB,R,G,B,A.
        if (names is ["R", "G", "B", ..])
            names.Insert(0, "RGB");
        Channels.ItemsSource = names;
        Channels.SelectedIndex = 0;
        // The default frame range is 1-based and spans every complete frame.
        Last.Text = (_source?.CompleteFrameCount ?? 1).ToString();
        First.Text = "1";
        _ready = true;
        QueueScan();
    }

    private void FitArea(object sender, RoutedEventArgs e)
    {
        _fit = true;
        SelectTool.IsChecked = true;
        UpdateTransform();
    }

    private void ResizeArea(object sender, SizeChangedEventArgs e) => UpdateTransform();

    private void UpdateTransform()
    {
        // Before layout there is no size to fit; ResizeArea calls again once the viewport has one.
        if (_source is null || Viewport.ActualWidth < 1 || Viewport.ActualHeight < 1)
            return;

        var spec = _source.ImageSpec;
        var width = Viewport.ActualWidth;
        var height = Viewport.ActualHeight;
        // The fit scale shows the whole image, e.g. an 800×600 viewport and a 1600×1200 image give
        // 0.5. The check below also stops a resize from leaving the image smaller than fit.
        var fitScale = Math.Min(width / spec.Width, height / spec.Height);
        if (_fit || _scale < fitScale)
            _scale = fitScale;

        // Limit clamps the offset when the scaled image is larger than the viewport and centres it
        // otherwise. At width 800: a 1000 px image (space −200) keeps X within [−200, 0], while a
        // 400 px image gets X = 200.
        _offsetPixels.X = Limit(_offsetPixels.X, width - spec.Width * _scale);
        _offsetPixels.Y = Limit(_offsetPixels.Y, height - spec.Height * _scale);

        Area.RenderTransform = new MatrixTransform(_scale, 0, 0, _scale, _offsetPixels.X, _offsetPixels.Y);
        // Smooths when shrinking and shows hard pixel edges when enlarging.
        RenderOptions.SetBitmapScalingMode(PreviewImage,
            _scale < 1 ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
        // The rectangle sits inside the scaled Area, so its stroke is divided by the scale to stay
        // about 1.5 screen pixels wide.
        Selection.StrokeThickness = 1.5 / _scale;
        AreaZoom.Text = $"{_scale:0.##}×";

        static double Limit(double offset, double space) => space < 0 ? Math.Clamp(offset, space, 0) : space / 2;
    }

    private void ZoomArea(object sender, MouseWheelEventArgs e)
    {
        if (_source is null || _scale <= 0 || Viewport.ActualWidth < 1 || Viewport.ActualHeight < 1)
            return;
        // One wheel notch (delta 120) zooms by 1.25, and −120 zooms by 0.8.
        ZoomAt(e.GetPosition(Viewport), Math.Pow(1.25, e.Delta / 120d));
        e.Handled = true;
    }

    private void ZoomAt(Point cursor, double factor)
    {
        var spec = _source!.ImageSpec;
        var fitScale = Math.Min(Viewport.ActualWidth / spec.Width,
            Viewport.ActualHeight / spec.Height);
        // Zoom stays between fit and the larger of 64× and 4× fit.
        var scale = Math.Clamp(_scale * factor, fitScale, Math.Max(64, fitScale * 4));
        // Keeps the image point under the cursor fixed. With cursor 100, offset 0 and scale
        // 1→1.25, the offset becomes 100 − 100·1.25 = −25, and image x 100 still lands at −25 +
        // 125 = 100.
        _offsetPixels = (Vector)cursor - ((Vector)cursor - _offsetPixels) * (scale / _scale);
        _scale = scale;
        // Tools switch only outside a selection drag: leaving fit picks the pan tool, and
        // returning to fit picks the select tool.
        if (!Area.IsMouseCaptured)
        {
            if (_fit && scale > fitScale)
                PanTool.IsChecked = true;

            if (scale == fitScale)
                SelectTool.IsChecked = true;
        }

        _fit = scale == fitScale;
        UpdateTransform();
    }

    private void BeginPan(object sender, MouseButtonEventArgs e)
    {
        if (_source is null || Area.IsMouseCaptured || _panButton is not null)
            return;
        if (e.ChangedButton == MouseButton.Left)
        {
            // The left button pans only with Space held, or with the pan tool on when the press is
            // neither on the selection nor Shift-modified. Otherwise it falls through to Area for
            // selecting. Right and middle buttons always pan.
            if (!Keyboard.IsKeyDown(Key.Space) &&
                (PanTool.IsChecked != true ||
                 ReferenceEquals(e.OriginalSource, Selection) ||
                 Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)))
                return;
        }
        else if (e.ChangedButton is not (MouseButton.Right or MouseButton.Middle))
            return;

        // Pan capture goes to Viewport and selection capture to Area, which lets EndCapture tell
        // them apart.
        if (!Viewport.CaptureMouse())
            return;
        _panButton = e.ChangedButton;
        _panned = false;
        _panStart = e.GetPosition(Viewport);
        Viewport.Cursor = Cursors.SizeAll;
        Viewport.ForceCursor = true;
        e.Handled = true;
    }

    private void Pan(object sender, MouseEventArgs e)
    {
        if (_panButton is null)
            return;
        PanTo(e.GetPosition(Viewport));
        e.Handled = true;
    }

    private void PanTo(Point point)
    {
        var delta = point - _panStart;
        // Movement is ignored until it first exceeds 3 px. After that _panStart advances, so each
        // delta is incremental.
        if (!_panned && delta.LengthSquared < 9)
            return;
        _panned = true;
        _panStart = point;
        PanBy(delta);
    }

    internal void PanBy(Vector delta)
    {
        _offsetPixels += delta;
        UpdateTransform();
    }

    private void EndPan(object sender, MouseButtonEventArgs e)
    {
        if (_panButton != e.ChangedButton)
            return;
        PanTo(e.GetPosition(Viewport));
        Viewport.ReleaseMouseCapture();
        // A right click without dragging clears the region.
        if (!_panned && e.ChangedButton == MouseButton.Right)
            ResetArea(sender, e);
        e.Handled = true;
    }

    private void EndCapture(object sender, MouseEventArgs e)
    {
        // LostMouseCapture bubbles up from Area. Area losing capture ends a selection drag, and
        // the rescan now honours the chosen scope, which is limited to the current frame during a
        // drag.
        if (ReferenceEquals(e.OriginalSource, Area))
            QueueScan();
        if (!ReferenceEquals(e.OriginalSource, Viewport))
            return;

        _panButton = null;
        Viewport.ForceCursor = false;
        Viewport.Cursor = null;
    }

    private void StartArea(object sender, MouseButtonEventArgs e)
    {
        if (_source is null || _panButton is not null || !Area.CaptureMouse())
            return;
        // A press on the existing selection without Shift hands the current region to
        // RoiSelection; any other press hands it Empty.
        var crop = ReferenceEquals(e.OriginalSource, Selection) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
            ? _roi : Int32Rect.Empty;
        _selection = new RoiSelection(e.GetPosition(Area), crop);
        // Applies the press point right away, so a selection appears without waiting for movement.
        MoveArea(sender, e);
    }

    private void MoveArea(object sender, MouseEventArgs e)
    {
        if (!Area.IsMouseCaptured || _source is null)
            return;
        var mouse = e.GetPosition(Viewport);
        // When the drag leaves the viewport, the image scrolls by how far the pointer is outside,
        // capped at 20 px per event. For example, X = −35 gives −20, so the offset grows by 20 and
        // shows more of the left side.
        if (!new Rect(Viewport.RenderSize).Contains(mouse))
        {
            double Scroll(double value, double extent) => Math.Clamp(value - Math.Clamp(value, 0, extent), -20, 20);
            _offsetPixels -= new Vector(
                Scroll(mouse.X, Viewport.ActualWidth),
                Scroll(mouse.Y, Viewport.ActualHeight));
            UpdateTransform();
        }
        var spec = _source.ImageSpec;
        // Positions are read in Area coordinates, which are image pixels because Area carries the
        // scale transform.
        SetArea(_selection!.Value.At(e.GetPosition(Area), spec.Width, spec.Height));
    }

    internal void SetArea(Int32Rect next)
    {
        // Empty or unchanged regions return early, so pointer moves that keep the same region
        // don't queue scans.
        if (next.IsEmpty || next == _roi)
            return;
        _roi = next;
        Canvas.SetLeft(Selection, next.X);
        Canvas.SetTop(Selection, next.Y);
        Selection.Width = _roi.Width;
        Selection.Height = _roi.Height;
        Selection.StrokeThickness = 1.5 / Math.Max(0.001, _scale);
        Selection.Visibility = Visibility.Visible;
        AreaLabel.Text = $"({_roi.X}, {_roi.Y})   {_roi.Width} × {_roi.Height}";
        QueueScan();
    }

    private void EndArea(object sender, MouseButtonEventArgs e)
    {
        MoveArea(sender, e);
        Area.ReleaseMouseCapture();
    }

    private void ResetArea(object sender, RoutedEventArgs e)
    {
        _roi = Int32Rect.Empty;
        Selection.Visibility = Visibility.Collapsed;
        AreaLabel.Text = AreaHint;
        QueueScan();
    }

    private void OptionsChanged(object sender, RoutedEventArgs e)
    {
        if (!_ready)
            return;
        RangeBox.Visibility = Scope.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        QueueScan();
    }

    private void QueueScan()
    {
        // During a selection drag, a running single-frame scan (Stop hidden) is left to finish.
        // Its finally block requeues if the region moved meanwhile.
        if (Area.IsMouseCaptured && _scan is not null && Stop.Visibility != Visibility.Visible)
            return;
        _scan?.Cancel();
        Save.IsEnabled = false;
        if (!_timer.IsEnabled)
            _timer.Start();
    }

    private void Cancel(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        _scan?.Cancel();
        Message.Text = "已取消统计";
        Stop.Visibility = Visibility.Collapsed;
    }

    private async void Scan(object? sender, EventArgs e)
    {
        _timer.Stop();
        if (!_ready || _source is not { } source || _viewer.OriginalFrame is not { } frame ||
            Channels.SelectedItem is not string channel)
            return;

        // RGB takes the first three planes; any other entry takes the single plane with that name.
        var planes = channel == "RGB" ? [.. _planes.Take(3)] : new[] { _planes.Single(p => p.Name == channel) };
        var index = _viewer.DisplayedIndex;
        // During a selection drag only the displayed frame is counted. Frame numbers here are
        // 1-based while DisplayedIndex is 0-based.
        var full = Scope.SelectedIndex == 0 || Area.IsMouseCaptured;
        long first = full ? index + 1 : 1, last = full ? first : source.CompleteFrameCount;
        // A custom range must satisfy 1 ≤ first ≤ last ≤ frame count. For 10 frames, "0" or "11"
        // shows the message and skips the scan.
        if (!full && Scope.SelectedIndex == 2 && (!long.TryParse(First.Text, out first) ||
            !long.TryParse(Last.Text, out last) || first < 1 || last < first || last > source.CompleteFrameCount))
        {
            Message.Text = $"请输入有效帧段，范围 1–{source.CompleteFrameCount}";
            return;
        }

        using var scan = new CancellationTokenSource();
        var roi = default(Int32Rect);
        try
        {
            _scan = scan;
            var token = scan.Token;
            var spec = source.ImageSpec;
            roi = _roi.IsEmpty ? new Int32Rect(0, 0, spec.Width, spec.Height) : _roi;
            // One array per plane of 2^min(16, depth) bins: 256 for 8-bit, 4096 for 12-bit, 65536
            // for 32-bit.
            var bins = planes.Select(_ => new long[1 << Math.Min(16, spec.EffectiveBitDepth)]).ToArray();
            Stop.Visibility = last > first ? Visibility.Visible : Visibility.Collapsed;
            Message.Text = "正在统计…";
            // Progress is created on the UI thread, so reports arrive there. Reports from a
            // superseded scan are dropped.
            var progress = new Progress<long>(n =>
            {
                if (ReferenceEquals(_scan, scan))
                    Message.Text = $"正在统计第 {n} / {last} 帧…";
            });
            void Add(ReadOnlySpan<byte> data)
            {
                // Right and bottom bounds are passed as X+Width and Y+Height.
                if (planes.Length == 3)
                    SamplePlane.AccumulateRgb(data, planes, roi.X, roi.Y,
                        roi.X + roi.Width, roi.Y + roi.Height, bins, token);
                else planes[0].Accumulate(data, spec, roi.X, roi.Y,
                    roi.X + roi.Width, roi.Y + roi.Height, bins[0], token);
            }
            var series = await Task.Run(async () =>
            {
                for (var n = first; n <= last; n++)
                {
                    token.ThrowIfCancellationRequested();
                    // The displayed frame is already in hand, so it is counted without reading it
                    // again.
                    if (n - 1 == index)
                        Add(frame);
                    else
                    {
                        using var next = await _viewer.ReadOriginalAsync(source, n - 1, token);
                        Add(next.Memory.Span);
                    }
                    // Reports frames first, first+8, first+16… and only when more than one frame
                    // is scanned.
                    if (last > first && (n - first) % 8 == 0)
                        ((IProgress<long>)progress).Report(n);
                }
                return planes.Select((p, i) => new HistogramSeries(p.Name, bins[i])).ToArray();
            }, token);
            // Cancellation can arrive after the worker finished; this stops a stale result from
            // replacing newer state.
            token.ThrowIfCancellationRequested();
            _series = series;
            // Only Gray bins are shifted by the codec range's low value; other planes start at 0.
            _offset = channel == "Gray" ? NumericPixelCodec.Range(spec).Minimum : 0;
            // For depths above 16, each bin covers 2^(depth−16) values, e.g. 32-bit gives a step
            // of 65536. Below that the step is 1.
            _step = 1L << Math.Max(0, spec.EffectiveBitDepth - 16);
            var range = first == last ? $"{first}" : $"{first}–{last}";
            RgbLegend.Visibility = channel == "RGB" ? Visibility.Visible : Visibility.Collapsed;
            MeanLegend.Visibility = channel == "RGB" ? Visibility.Collapsed : Visibility.Visible;
            Heading.Text = channel == "RGB" ? "" : $"{channel}   ·   {planes[0].Width} × {planes[0].Height}";
            Message.Text = source.CompleteFrameCount > 1 ? "帧 " + range : "";
            if (_step > 1) Message.Text += "   32 位分组估算";
            var first_series = _series[0];
            // RGB shows per-channel mean and deviation straight from the bins. A single channel
            // maps range, mean and deviation to sample values through _offset and _step.
            Stats.Text = channel == "RGB"
                ? $"像素  {first_series.Count:N0}        " + string.Join("        ",
                    _series.Select(c => $"{c.Name}   均值  {c.Mean:F2}   σ  {c.Deviation:F2}"))
                : $"样本  {first_series.Count:N0}      范围  {_offset + first_series.Low * _step} – " +
                  $"{_offset + first_series.High * _step}      均值  {_offset + first_series.Mean * _step:F3}" +
                  $"      σ  {first_series.Deviation * _step:F3}";
            Stats.ToolTip = string.Join(Environment.NewLine, _series.Select(c =>
                $"{c.Name}   范围 {_offset + c.Low * _step} – {_offset + c.High * _step} · " +
                $"标准差 {c.Deviation * _step:F3} · 峰值计数 {c.Bins.Max():N0}"));
            // Export stays off while a drag is active or another scan is pending.
            Save.IsEnabled = !Area.IsMouseCaptured && !_timer.IsEnabled;
            Redraw(this, new RoutedEventArgs());
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Errors raised after cancellation are not shown.
            if (!scan.Token.IsCancellationRequested)
                Message.Text = error.Message;
        }
        finally
        {
            // Only the newest scan clears the shared state, so an older one finishing late leaves
            // a newer scan's Stop button alone.
            if (ReferenceEquals(_scan, scan))
            {
                _scan = null;
                Stop.Visibility = Visibility.Collapsed;
                // The region moved during this scan's drag, so the latest region is counted next.
                if (_ready && Area.IsMouseCaptured && !_roi.IsEmpty && _roi != roi)
                    QueueScan();
            }
        }
    }

    private void FitDistribution(object sender, RoutedEventArgs e) => Plot.FitDistribution();
    private void ShowFullRange(object sender, RoutedEventArgs e) => Plot.FullRange();

    private void Redraw(object sender, RoutedEventArgs e)
    {
        if (!_ready)
            return;
        Hover.Text = "";
        Plot.SetData(_series, _offset, _step, Log.IsChecked == true);
    }

    private void Export(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "histogram.csv" };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            using var writer = new StreamWriter(dialog.FileName);
            // Writes with the same offset and step the plot uses.
            HistogramSeries.WriteCsv(writer, _series, _offset, _step);
        }
        catch (Exception error)
        {
            Message.Text = error.Message;
        }
    }

    private void DragOverFile(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private async void DropFile(object sender, DragEventArgs e)
    {
        // Only the first dropped path is used, and only if it exists as a file.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths ||
            !File.Exists(paths[0]))
            return;
        e.Handled = true;
        if (_viewer.OpenCommand.IsRunning)
            return;
        // Opening sets a new Bitmap on the viewer, which reaches FrameChanged and resets this
        // window.
        _viewer.FilePath = paths[0];
        await _viewer.OpenCommand.ExecuteAsync(null);
    }
}
