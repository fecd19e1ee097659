/*
 * Runs a two-pane image comparison. Files, folders, drag-drop and clipboard paths become Item
 * entries in one list that both selectors bind to. Each selection change calls Refresh, which
 * cancels the previous load, decodes A and B through LoadAsync, then updates histograms, the frame
 * counter, the views and the pixel readouts. Zoom and pan live in two PaneState objects: in linked
 * mode both images share the left one's transform, and in independent mode B uses the right one.
 * Code that changes the selectors itself sets _updating first, so that one Refresh runs at the end
 * instead of one per change.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using PrismLoupe.App.Services;
using PrismLoupe.App.ViewModels;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Processing.Color;

namespace PrismLoupe.App.Controls;

public partial class SideBySideWindow : Window
{
    /// <summary>
    /// Built on each ROI mouse-down from the start point and, when the press lands inside the
    /// current region, that region. DrawRoi asks it for the rectangle at each later pointer
    /// position.
    /// </summary>
    RoiSelection _selection;
    /// <summary>
    /// True from an ROI mouse-down until mouse-up. ResetRoi uses it to release the mouse capture
    /// held by whichever pane is drawing.
    /// </summary>
    bool _drawingRoi;
    /// <summary>
    /// In image pixel coordinates and shared by both panes; Empty means no region. Refresh clips it
    /// to the size both new images share.
    /// </summary>
    Int32Rect _roi;
    readonly ViewerViewModel _viewer;
    /// <summary>
    /// The raw layout given to newly added inputs. It starts as the viewer's spec and is replaced
    /// by ApplyRaw_OnClick.
    /// </summary>
    ImageSpec _rawSpec;
    /// <summary>
    /// Set by the last press, wheel or arrow key to the pane it targeted. Active reads it to pick
    /// the view that Fit and 100% act on.
    /// </summary>
    bool _activeB;
    /// <summary>
    /// Set to the pane under the pointer. UpdateInfo reads it to pick the transform that turns the
    /// pointer position into a pixel position.
    /// </summary>
    bool _hoverB;
    /// <summary>
    /// Each source is replaced by the next request of its kind, which cancels the older one: image
    /// loads, folder scans and histogram work.
    /// </summary>
    CancellationTokenSource? _loading;
    CancellationTokenSource? _scan;
    CancellationTokenSource? _histogram;
    /// <summary>
    /// _pendingMove means a RenderPointer handler is already hooked for the next frame. _pendingPan
    /// means offsets changed and still need Apply.
    /// </summary>
    bool _pendingMove;
    bool _pendingPan;
    /// <summary>
    /// True while Refresh is loading. UpdateInfo skips pixel sampling and Pane_OnDown refuses to
    /// start an ROI while it is set.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Last pan position in pane coordinates; each move adds the difference to the active offset.
    /// </summary>
    Point _drag;
    Point? _hover;
    /// <summary>
    /// Suppresses Selection_OnChanged while the code itself changes the selectors or the item list.
    /// </summary>
    bool _updating;
    /// <summary>
    /// DrawRoi starts the timer only when it is not running, and the tick stops it. During a drag
    /// the histogram is therefore recomputed about once every 95 ms rather than on every move.
    /// </summary>
    readonly DispatcherTimer _roiTimer = new() { Interval = TimeSpan.FromMilliseconds(95) };
    string RoiDescription =>
        $"ROI   ({_roi.X}, {_roi.Y})    {_roi.Width} × {_roi.Height}";
    /// <summary>
    /// Keeps the origin and clips the far edges to the size both images share. Example: rect
    /// (100,50,400,300) with A at 640×480 and B at 320×240 gives right = min(500,320) = 320 and
    /// bottom = min(350,240) = 240, so the result is (100,50,220,190). An origin at or beyond the
    /// shared edge gives Empty.
    /// </summary>
    Int32Rect CommonRegion(Int32Rect rect)
    {
        if (rect.IsEmpty || ImageA.Source is not BitmapSource a || ImageB.Source is not BitmapSource b)
            return Int32Rect.Empty;
        int right = Math.Min(rect.X + rect.Width, Math.Min(a.PixelWidth, b.PixelWidth));
        int bottom = Math.Min(rect.Y + rect.Height, Math.Min(a.PixelHeight, b.PixelHeight));
        return right > rect.X && bottom > rect.Y
            ? new Int32Rect(rect.X, rect.Y, right - rect.X, bottom - rect.Y)
            : Int32Rect.Empty;
    }
    void DrawRoi(Point end)
    {
        if (ImageA.Source is not BitmapSource a || ImageB.Source is not BitmapSource b)
            return;
        // Bounded by the smaller width and height of the two images, so the region exists in both.
        var rect = _selection.At(end, Math.Min(a.PixelWidth, b.PixelWidth),
            Math.Min(a.PixelHeight, b.PixelHeight));
        // An unchanged rectangle skips the repositioning and does not restart the debounce timer.
        if (rect.IsEmpty || _roi == rect)
            return;
        _roi = rect;
        Hint.Text = RoiDescription;
        PositionRoi();
        if (!_roiTimer.IsEnabled)
            _roiTimer.Start();
    }
    /// <summary>
    /// Setting the toggle raises Checked, whose handler already calls UpdateHistograms. Calling it
    /// directly only when the toggle was already on avoids computing twice.
    /// </summary>
    void ShowRoiHistogram()
    {
        _roiTimer.Stop();
        if (_roi.IsEmpty)
            return;
        if (HistogramToggle.IsChecked != true)
            HistogramToggle.IsChecked = true;
        else
            UpdateHistograms();
    }
    /// <summary>
    /// Wired to right-click on either pane and to the clear button. It cancels a drag in progress,
    /// then shows the whole-image histogram again.
    /// </summary>
    void ResetRoi(object sender, RoutedEventArgs e)
    {
        _roiTimer.Stop();
        if (_roi.IsEmpty && !_drawingRoi)
            return;
        if (_drawingRoi)
            (PaneA.IsMouseCaptured ? PaneA : PaneB).ReleaseMouseCapture();
        _drawingRoi = false;
        _roi = Int32Rect.Empty;
        Hint.Text = $"{_items.Count} 个文件";
        PositionRoi();
        UpdateHistograms();
    }
    void PositionRoi()
    {
        Place(RoiA, HistA, PaneA, _left);
        // In linked mode ImageB uses _left's transform, so its ROI box must be placed with _left
        // as well.
        Place(RoiB, HistB, PaneB, Independent ? _right : _left);
        ClearRoi.Visibility = _roi.IsEmpty ? Visibility.Hidden : Visibility.Visible;
    }
    /// <summary>
    /// When the view is in fit mode and the pane has a size, the image is scaled to fit whole and
    /// centred. Example: pane 800×600 and image 1600×900 give scale min(0.5, 0.667) = 0.5 and
    /// offset (0, (600−450)/2) = (0, 75). Otherwise the stored scale and offset are only reapplied.
    /// </summary>
    static void Fit(PaneState view, Canvas pane, double width, double height)
    {
        if (view.Fit && pane.ActualWidth > 0 && pane.ActualHeight > 0)
        {
            view.Scale = Math.Min(pane.ActualWidth / width, pane.ActualHeight / height);
            view.Offset = new Vector(
                (pane.ActualWidth - width * view.Scale) / 2,
                (pane.ActualHeight - height * view.Scale) / 2);
        }
        view.Apply();
    }
    void Place(Rectangle box, Border hist, Canvas pane, PaneState view)
    {
        box.Visibility = _roi.IsEmpty || ImageA.Source is null || ImageB.Source is null
            ? Visibility.Collapsed : Visibility.Visible;
        // Maps the pixel rectangle through the view: pane = offset + pixel × scale.
        double left = view.Offset.X + _roi.X * view.Scale;
        double top = view.Offset.Y + _roi.Y * view.Scale;
        Canvas.SetLeft(box, left);
        Canvas.SetTop(box, top);
        box.Width = _roi.Width * view.Scale;
        box.Height = _roi.Height * view.Scale;
        // The histogram panel sits at (10,10) and is 178 wide. When the ROI box intersects the
        // corner area it roughly covers, the panel moves to the right edge (pane width − 188,
        // never below 10) so it does not hide the region. Example: pane width 900 puts it at 712.
        bool overlap = !_roi.IsEmpty && left < 195 && left + box.Width > 0 &&
            top < 120 && top + box.Height > 0;
        Canvas.SetLeft(hist, overlap
            ? Math.Max(10, pane.ActualWidth - 188) : 10);
    }
    /// <summary>
    /// Both selectors bind to this list. A bulk folder load replaces the list instead of editing
    /// it, so ItemsSource must be reassigned after that.
    /// </summary>
    ObservableCollection<Item> _items = [];
    /// <summary>
    /// Decoded frames keyed by Item reference and clamped frame number, ordered from least to most
    /// recently used. LoadAsync moves hits to the end and evicts from the front.
    /// </summary>
    readonly List<(Item Item, long Frame, BitmapSource Image)> _cache = [];
    /// <summary>
    /// Allows at most two decodes at once: A and B, or one of them plus a preload.
    /// </summary>
    readonly SemaphoreSlim _decoders = new(2);
    readonly PaneState _left = new(), _right = new();
    /// <summary>
    /// The current frame is 1-based. The total is the larger frame count of A and B.
    /// </summary>
    long _frame = 1, _total = 1;
    /// <summary>
    /// Scratch buffer for the single 32-bit pixel that Sample copies.
    /// </summary>
    readonly byte[] _pixel = new byte[4];
    /// <summary>
    /// Caches whole-image curves per bitmap. Weak keys let a curve go once its bitmap is collected,
    /// so this needs no eviction code.
    /// </summary>
    readonly ConditionalWeakTable<BitmapSource, PointCollection> _curves = new();
    bool Independent => IndependentZoom.IsChecked == true;
    /// <summary>
    /// In linked mode this is always _left, whichever pane was touched.
    /// </summary>
    PaneState Active => Independent && _activeB ? _right : _left;
    /// <summary>
    /// Both images start on _left's transform, which is linked mode. The raw controls are filled
    /// from the viewer's spec. Closing the window runs Clear, which cancels work and disposes open
    /// media.
    /// </summary>
    public SideBySideWindow(ViewerViewModel viewer)
    {
        InitializeComponent();
        _viewer = viewer;
        ImageB.RenderTransform = ImageA.RenderTransform = _left.Transform;
        _rawSpec = viewer.RawSpec;
        RawWidth.Text = _rawSpec.Width.ToString();
        RawHeight.Text = _rawSpec.Height.ToString();
        RawFormat.ItemsSource = viewer.Formats;
        RawFormat.SelectedItem = _rawSpec.PixelFormat;
        RawBits.Text = _rawSpec.EffectiveBitDepth.ToString();
        RawAlignment.ItemsSource = viewer.BitAlignments;
        RawAlignment.SelectedItem = _rawSpec.BitAlignment;
        RawOrder.ItemsSource = viewer.ByteOrders;
        RawOrder.SelectedItem = _rawSpec.ByteOrder;
        RawBayer.ItemsSource = Enum.GetValues<BayerPattern>();
        RawBayer.SelectedItem = _rawSpec.Bayer;
        SelectA.ItemsSource = SelectB.ItemsSource = _items;
        _roiTimer.Tick += (_, _) => ShowRoiHistogram();
        Hint.Text = "拖入双图或文件夹开始比较";
        Closed += (_, _) => Clear();
    }
    /// <summary>
    /// Cleans the paths, then drops empty ones and duplicates that differ only in case. Any pending
    /// folder scan is cancelled. If any path is a directory, the whole batch goes through the async
    /// scan, which also passes the plain files through. Otherwise each path becomes an Item whose
    /// spec is adjusted from its file name.
    /// </summary>
    public void AddFiles(IEnumerable<string> paths, bool replaceLeft = false)
    {
        var distinctPaths = paths.Select(PathInput.Clean)
            .Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (distinctPaths.Length == 0)
            return;
        _scan?.Cancel();
        if (distinctPaths.Any(Directory.Exists))
        {
            AddFoldersAsync(distinctPaths, replaceLeft);
            return;
        }
        AddItems(distinctPaths.Select(path => new Item(path, RawHints.FromName(path, _rawSpec))).ToList(), replaceLeft);
    }
    /// <summary>
    /// Enumerates on a worker thread and applies the result on the UI thread. It registers its
    /// token source as _scan so that a later AddFiles or Clear can cancel it. The spec is copied
    /// before Task.Run so the worker never reads the field.
    /// </summary>
    async void AddFoldersAsync(string[] paths, bool replaceLeft)
    {
        using var scan = new CancellationTokenSource();
        _scan = scan;
        Hint.Text = "正在查找文件夹中的图片…";
        var spec = _rawSpec;
        try
        {
            var found = await Task.Run(() =>
            {
                var result = new List<Item>();
                // Sorts case-insensitively with numeric ordering, so "img2" sorts before "img10".
                var order = StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.NumericOrdering);
                foreach (var path in paths)
                {
                    // Entries that are not folders are passed through without checking their kind.
                    if (!Directory.Exists(path))
                    {
                        result.Add(new Item(path, RawHints.FromName(path, spec)));
                        continue;
                    }
                    var files = new List<Item>();
                    // Looks only at the folder's top level and keeps only files detected as
                    // images. Files that throw I/O or access errors during detection are skipped.
                    foreach (var file in Directory.EnumerateFiles(path))
                    {
                        scan.Token.ThrowIfCancellationRequested();
                        try
                        {
                            if (MediaFile.DetectInput(file) == MediaFile.InputKind.Image)
                                files.Add(new Item(file, spec) { Kind = MediaFile.InputKind.Image });
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                    }
                    result.AddRange(files.OrderBy(item => item.Name, order));
                }
                return result;
            }, scan.Token);
            // A scan cancelled after it finished must not overwrite newer input.
            if (scan.IsCancellationRequested)
                return;
            // An empty result leaves the current comparison as it was.
            if (found.Count == 0)
            {
                Hint.Text = "当前目录没有可识别的图片，原有比较已保留。";
                return;
            }
            // Duplicates across folders are removed, and fromFolder turns on bulk mode in
            // AddItems.
            AddItems([.. found.DistinctBy(item => item.Path, StringComparer.OrdinalIgnoreCase)],
                replaceLeft, true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (!scan.IsCancellationRequested) Hint.Text = "无法读取文件夹：" + ex.Message;
        }
        finally
        {
            // Clears the field only if no newer scan has replaced it.
            if (ReferenceEquals(_scan, scan)) _scan = null;
        }
    }
    /// <summary>
    /// Merges inputs into _items by Key, ignoring case. Unknown keys are appended. A known key
    /// whose file time changed is replaced, and its video and cached frames are dropped so the file
    /// is read again. A known, unchanged key reuses the existing Item and its decoded state. Two or
    /// more inputs become A and B at frame 1 with fit reset. A single input goes to A when
    /// replaceLeft is set or A is empty, and to B when replaceLeft is not set or B is empty.
    /// </summary>
    void AddItems(List<Item> inputs, bool replaceLeft, bool fromFolder = false)
    {
        // In bulk mode the list is rebuilt once at the end instead of item by item. Example:
        // _items [x, y] and folder results [y, z] with y unchanged leave only x in lookup, so the
        // new list is [x, y, z].
        var bulkFolder = fromFolder && inputs.Count > 1;
        var lookup = _items.ToDictionary(item => item.Key, item => item, StringComparer.OrdinalIgnoreCase);
        var selected = new List<Item>();
        _updating = true;
        try
        {
            foreach (var input in inputs)
            {
                if (!lookup.Remove(input.Key, out var item))
                {
                    item = input;
                    if (!bulkFolder) _items.Add(item);
                }
                else if (input.Modified != item.Modified)
                {
                    // The running load may be decoding the outdated item.
                    _loading?.Cancel();
                    item.Video?.Dispose();
                    _cache.RemoveAll(entry => ReferenceEquals(entry.Item, item));
                    if (!bulkFolder)
                    {
                        var selectedA = ReferenceEquals(SelectA.SelectedItem, item);
                        var selectedB = ReferenceEquals(SelectB.SelectedItem, item);
                        // Keeps the entry's position. Selections that pointed at the old object
                        // are moved to its replacement.
                        _items[_items.IndexOf(item)] = input;
                        if (selectedA) SelectA.SelectedItem = input;
                        if (selectedB) SelectB.SelectedItem = input;
                    }
                    item = input;
                }
                selected.Add(item);
            }
            if (selected.Count >= 2)
            {
                if (bulkFolder)
                {
                    _items = [.. _items.Where(i => lookup.ContainsKey(i.Key)), .. selected];
                    SelectB.ItemsSource = SelectA.ItemsSource = _items;
                }
                SelectA.SelectedItem = selected[0];
                SelectB.SelectedItem = selected[1];
                _frame = 1;
                _left.Fit = _right.Fit = true;
            }
            else if (selected.Count == 1)
            {
                if (replaceLeft || SelectA.SelectedItem is null) SelectA.SelectedItem = selected[0];
                if (!replaceLeft || SelectB.SelectedItem is null) SelectB.SelectedItem = selected[0];
            }
        }
        finally
        {
            _updating = false;
        }
        // One Refresh for the whole batch, because _updating suppressed the selector events.
        if (selected.Count > 0) Refresh();
    }
    /// <summary>
    /// Adds the U and V planes of one raw source as two items. They share a path but have different
    /// keys, and they are selected as the first two entries. The caller's zero-based frame index
    /// becomes the window's 1-based frame.
    /// </summary>
    internal void CompareUv(FileSource source, long index)
    {
        _updating = true;
        _items.Add(new Item(source.Path, source.ImageSpec) { Channel = YuvView.U, Kind = MediaFile.InputKind.Raw });
        _items.Add(new Item(source.Path, source.ImageSpec) { Channel = YuvView.V, Kind = MediaFile.InputKind.Raw });
        SelectA.SelectedIndex = 0;
        SelectB.SelectedIndex = 1;
        _frame = index + 1;
        _updating = false;
        Refresh();
    }
    /// <summary>
    /// Storage size per format. Only the 16-bit result lets the user enter an effective bit depth.
    /// </summary>
    static int Storage(PixelFormatId format) => format switch
    {
        PixelFormatId.GrayU16 or PixelFormatId.GrayS16 => 16,
        PixelFormatId.GrayU32 or PixelFormatId.GrayS32 => 32,
        _ => 8
    };
    /// <summary>
    /// Choosing a format resets the bit depth to its storage size. The field can be edited only for
    /// 16-bit formats.
    /// </summary>
    void RawFormat_OnChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RawFormat.SelectedItem is not PixelFormatId format) return;
        RawBits.Text = Storage(format).ToString();
        RawBits.IsEnabled = Storage(format) == 16;
    }
    void ApplyRaw_OnClick(object sender, RoutedEventArgs e)
    {
        // Width and height must be positive, and 16-bit formats need 10–16 effective bits.
        // Example: GrayU16 with 12 bits passes, while 9 or 17 is rejected.
        if (!int.TryParse(RawWidth.Text, out int w) || !int.TryParse(RawHeight.Text, out int h) || w <= 0 || h <= 0 ||
            RawFormat.SelectedItem is not PixelFormatId format || !int.TryParse(RawBits.Text, out int bits) ||
            (Storage(format) == 16 && (bits < 10 || bits > 16)))
        {
            Hint.Text = "请输入正整数宽高，16 位格式的有效位深为 10–16。";
            return;
        }
        // The Bayer pattern is kept only for GrayU8 and GrayU16; other formats get None.
        _rawSpec = new ImageSpec
        {
            Width = w,
            Height = h,
            PixelFormat = format,
            EffectiveBitDepth = bits,
            StorageBitDepth = Storage(format),
            Bayer = format is PixelFormatId.GrayU8 or PixelFormatId.GrayU16 ? (BayerPattern)RawBayer.SelectedItem : BayerPattern.None,
            ByteOrder = (ByteOrder)RawOrder.SelectedItem,
            BitAlignment = (BitAlignment)RawAlignment.SelectedItem
        };
        // The loop below replaces Item objects, so the selectors are restored by index.
        int a = SelectA.SelectedIndex, b = SelectB.SelectedIndex;
        _updating = true;
        _loading?.Cancel();
        // Raw frames decoded with the old layout are dropped. Still images and other kinds keep
        // their cache entries.
        _cache.RemoveAll(entry => entry.Item.Kind == MediaFile.InputKind.Raw);
        // Only luma items that are raw or not yet detected get the new spec; U/V views keep
        // theirs.
        for (int i = 0; i < _items.Count; i++)
            if (_items[i].Channel == YuvView.Y && (_items[i].Kind is null or MediaFile.InputKind.Raw))
                _items[i] = new Item(_items[i].Path, _rawSpec);
        SelectA.SelectedIndex = a;
        SelectB.SelectedIndex = b;
        _frame = 1;
        _left.Fit = _right.Fit = true;
        _updating = false;
        // Window_OnKeyDown ignores keys while the raw panel has focus, so focus returns to the
        // window to make shortcuts work again.
        Focus();
        Refresh();
    }
    void Add_OnClick(object sender, RoutedEventArgs e)
    {
        // The first filter, which lists every file, is selected by default. AddExtension is off so
        // the chosen names stay as they are.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = MediaFile.Filter,
            AddExtension = false,
            Multiselect = true
        };
        if (dlg.ShowDialog(this) == true)
            AddFiles(dlg.FileNames);
    }
    void Folder_OnClick(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "选择图片文件夹" };
        if (dlg.ShowDialog(this) == true) AddFiles([dlg.FolderName]);
    }
    void Files_OnDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }
    /// <summary>
    /// A drop on pane A or its header replaces A; a drop anywhere else fills B. Paths that no
    /// longer exist are dropped.
    /// </summary>
    void Files_OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
            return;
        // Each position is relative to its element, so containment is tested against the element's
        // own render size.
        bool replaceLeft = new Rect(PaneA.RenderSize).Contains(e.GetPosition(PaneA)) ||
            new Rect(HeaderA.RenderSize).Contains(e.GetPosition(HeaderA));
        AddFiles(paths.Where(path => File.Exists(path) || Directory.Exists(path)), replaceLeft);
        e.Handled = true;
    }
    /// <summary>
    /// Cancels all background work and disposes every open media. It also drops any queued pointer
    /// update and resets the ROI, the views and the labels to their empty state. The window's
    /// Closed event uses it as well.
    /// </summary>
    void Clear()
    {
        _roiTimer.Stop();
        _scan?.Cancel();
        _loading?.Cancel();
        _updating = true;
        foreach (var item in _items) item.Video?.Dispose();
        // Removing the handler discards a queued update. The flags are reset so the next move
        // hooks it again.
        CompositionTarget.Rendering -= RenderPointer;
        _busy = _pendingPan = _pendingMove = false;
        _hover = null;
        _drawingRoi = false;
        _roi = Int32Rect.Empty;
        RoiMode.IsChecked = false;
        PositionRoi();
        RawOptions.Visibility = Visibility.Collapsed;
        _items.Clear();
        _cache.Clear();
        ImageA.Source = ImageB.Source = null;
        Title = "PrismLoupe  ·  左右比较";
        UpdateHistograms();
        FrameLabel.Text = InfoA.Text = InfoB.Text = ScaleLabel.Text = ScaleA.Text = ScaleB.Text = "";
        _activeB = _hoverB = false;
        FrameControls.Visibility = Visibility.Collapsed;
        MarkerA.Visibility = MarkerB.Visibility = Visibility.Collapsed;
        _total = _frame = 1;
        _left.Fit = _right.Fit = true;
        Hint.Text = "拖入双图或文件夹开始比较";
        _updating = false;
    }
    void Clear_OnClick(object sender, RoutedEventArgs e) => Clear();
    void Selection_OnChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating) Refresh();
    }
    /// <summary>
    /// Each call cancels and replaces _loading, so only the newest call reaches the UI updates;
    /// older ones end in OperationCanceledException. Media of items not shown are disposed first.
    /// Both sides then load at the same time. Afterwards the ROI is clipped, histograms and frame
    /// controls are updated, and the views are refitted.
    /// </summary>
    async void Refresh()
    {
        if (SelectA.SelectedItem is not Item a || SelectB.SelectedItem is not Item b) return;
        _loading?.Cancel();
        _loading?.Dispose();
        _loading = new CancellationTokenSource();
        var token = _loading.Token;
        _busy = true;
        try
        {
            foreach (var item in _items)
            {
                if (item != a && item != b && item.Video != null)
                {
                    item.Video.Dispose();
                    item.Video = null;
                }
            }
            var left = LoadAsync(a, token);
            // The same item in both selectors shares one load task, so it is not decoded twice.
            var right = a == b ? left : LoadAsync(b, token);
            // When both loads finished at once from the cache, no loading hint is shown.
            if (!left.IsCompletedSuccessfully || !right.IsCompletedSuccessfully) Hint.Text = "加载中…";
            await Task.WhenAll(left, right);
            // Catches a cancellation that arrived after both loads completed.
            token.ThrowIfCancellationRequested();
            ImageA.Source = await left;
            ImageB.Source = await right;
            _roi = CommonRegion(_roi);
            Title = $"PrismLoupe  ·  A  {a.Name}    |    B  {b.Name}";
            UpdateHistograms();
            // Example: a 120-frame video against a still image gives a total of 120. LoadAsync
            // clamps the still image to frame 1, so it stays the same while stepping.
            _total = Math.Max(a.Count, b.Count);
            _frame = Math.Min(_frame, _total);
            FrameControls.Visibility = _total > 1 ? Visibility.Visible : Visibility.Collapsed;
            FrameLabel.Text = $"{_frame} / {_total}";
            UpdateViews();
            // Cleared before UpdateInfo so the readout samples the new images.
            _busy = false;
            UpdateInfo(_hover);
            Hint.Text = !_roi.IsEmpty ? RoiDescription
                : a.Channel != YuvView.Y && b.Channel != YuvView.Y ? "U / V 分量" : $"{_items.Count} 个文件";
            // Preloads only when there are more than two items and no multi-frame input, which
            // suits stepping through stills.
            if (_items.Count > 2 && _total == 1)
                _ = PreloadNextAsync(token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failure in a superseded load is ignored.
            if (token.IsCancellationRequested)
                return;
            ImageA.Source = ImageB.Source = null;
            PositionRoi();
            Title = "PrismLoupe  ·  左右比较";
            UpdateHistograms();
            InfoA.Text = InfoB.Text = "";
            MarkerA.Visibility = MarkerB.Visibility = Visibility.Collapsed;
            Hint.Text = "加载失败：" + ex.Message;
        }
        finally
        {
            // A superseded call leaves _busy to the newer Refresh that set it.
            if (!token.IsCancellationRequested) _busy = false;
        }
    }
    void Histogram_OnChanged(object sender, RoutedEventArgs e) => UpdateHistograms();
    /// <summary>
    /// Hides both panels first, so turning the toggle off or having no images leaves them hidden.
    /// With an ROI, both regions are compared on a worker thread. Without one, whole-image curves
    /// are built once per bitmap. A newer call cancels this one, and cancelled results are
    /// discarded.
    /// </summary>
    async void UpdateHistograms()
    {
        _histogram?.Cancel();
        HistA.Visibility = HistB.Visibility = Visibility.Collapsed;
        if (HistogramToggle.IsChecked != true || ImageA.Source is not BitmapSource left ||
            ImageB.Source is not BitmapSource right) return;
        using var request = new CancellationTokenSource();
        try
        {
            _histogram = request;
            // GetValue runs BuildCurve only for bitmaps that have no cached curve yet.
            PointCollection Curve(BitmapSource image) =>
                _curves.GetValue(image, key => BuildCurve(key, request.Token));
            var roi = _roi;
            if (!roi.IsEmpty)
            {
                var result = await Task.Run(() => RoiHistogram.Compare(left, right, roi, request.Token),
                    request.Token);
                if (request.IsCancellationRequested)
                    return;
                (CurveA.Points, CurveB.Points) = (result.Left, result.Right);
                ChannelA.Text = result.NameA;
                ChannelB.Text = result.NameB;
                RangeA.Text = RangeB.Text = result.Range;
                RoiStatsA.Text = $"均值  {result.MeanA:0.##}";
                RoiStatsB.Text = $"均值  {result.MeanB:0.##}";
                RoiStatsA.Visibility = RoiStatsB.Visibility = Visibility.Visible;
                HistA.Visibility = HistB.Visibility = Visibility.Visible;
            }
            else
            {
                RoiStatsA.Visibility = RoiStatsB.Visibility = Visibility.Collapsed;
                ChannelA.Text = ChannelB.Text = "亮度";
                RangeA.Text = RangeB.Text = "0 – 255";
                var curves = await Task.Run(() => (Curve(left), Curve(right)), request.Token);
                if (request.IsCancellationRequested)
                    return;
                (CurveA.Points, CurveB.Points) = curves;
                HistA.Visibility = HistB.Visibility = Visibility.Visible;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!request.IsCancellationRequested) Hint.Text = "直方图加载失败：" + ex.Message;
        }
        finally
        {
            if (ReferenceEquals(_histogram, request)) _histogram = null;
        }
    }
    /// <summary>
    /// Bins luminance over the whole image, then passes the range 0–255 and the largest bin count
    /// to RoiHistogram.Curve.
    /// </summary>
    static PointCollection BuildCurve(BitmapSource image, CancellationToken token)
    {
        var rect = new Int32Rect(0, 0, image.PixelWidth, image.PixelHeight);
        var bins = RoiHistogram.Luminance(image, rect, token);
        return RoiHistogram.Curve(bins, 0, 255, bins.Max());
    }
    /// <summary>
    /// The 160 ms delay means that rapid stepping cancels the preload through the next Refresh. It
    /// then decodes the item after B, wrapping round, unless that item is A or is already cached.
    /// Example: with 5 items and B at index 4, the next item is index 0. Only still images are
    /// decoded. Errors are swallowed because the result is only a cache warm-up.
    /// </summary>
    async Task PreloadNextAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(160, token);
            token.ThrowIfCancellationRequested();
            var next = _items[(SelectB.SelectedIndex + 1) % _items.Count];
            if (ReferenceEquals(next, SelectA.SelectedItem) || _cache.Any(entry => ReferenceEquals(entry.Item, next)))
                return;
            var item = next;
            item.Kind ??= await Task.Run(() => MediaFile.DetectInput(next.Path), token);
            token.ThrowIfCancellationRequested();
            if (item.Kind == MediaFile.InputKind.Image)
                await LoadAsync(next, token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Looks up the cache by Item reference and by frame clamped to the item's count, and moves a
    /// hit to the most-recent end. On a miss it takes a decoder slot, detects the kind if needed,
    /// and either decodes the image or opens the media and reads one frame. The frame is copied at
    /// the start so later changes to _frame do not mix frames.
    /// </summary>
    async Task<BitmapSource> LoadAsync(Item item, CancellationToken token)
    {
        long frame = _frame;
        // Example: with _frame 30 and a still image whose Count is 1, frame 1 is looked up.
        int found = _cache.FindIndex(entry => ReferenceEquals(entry.Item, item) && entry.Frame == Math.Min(frame, item.Count));
        if (found >= 0)
        {
            var entry = _cache[found];
            _cache.RemoveAt(found);
            _cache.Add(entry);
            return entry.Image;
        }
        await _decoders.WaitAsync(token);
        try
        {
        item.Kind ??= await Task.Run(() => MediaFile.DetectInput(item.Path), token);
        token.ThrowIfCancellationRequested();
        BitmapSource image;
        if (item.Kind == MediaFile.InputKind.Image)
        {
            image = await Task.Run(() => _viewer.ComparisonImage(item.Path, token), token);
        }
        else
        {
            if (item.Kind == MediaFile.InputKind.Raw && item.Channel == YuvView.Y)
                RawOptions.Visibility = Visibility.Visible;
            var media = item.Video ?? await _viewer.OpenComparisonAsync(item.Path, item.Spec, item.Kind.Value, token);
            // Media opened by this call and not yet stored on the item is disposed before
            // cancelling, so it is not left open.
            if (token.IsCancellationRequested)
            {
                if (!ReferenceEquals(media, item.Video)) media.Dispose();
                token.ThrowIfCancellationRequested();
            }
            // Only media reporting IsDecoded is kept on the item for reuse.
            if (media.IsDecoded) item.Video = media;
            item.Count = media.Source.CompleteFrameCount;
            // Converts the 1-based frame to a 0-based index within the item. Example: frame 5 with
            // Count 3 gives index 2.
            long index = Math.Min(frame, item.Count) - 1;
            image = await Task.Run(() => _viewer.ReadComparisonAsync(media.Source, index, token, item.Channel), token);
        }
        token.ThrowIfCancellationRequested();
        _cache.Add((item, Math.Min(frame, item.Count), image));
        // Evicts the oldest entries while there are more than 8, or while the estimated size (4
        // bytes per pixel plus any PixelSource data) exceeds 192 × 1048576 bytes. At least two
        // entries always remain for A and B.
        while (_cache.Count > 2 && (_cache.Count > 8 ||
            _cache.Sum(x => (long)x.Image.PixelWidth * x.Image.PixelHeight * 4 + (PixelSource.Get(x.Image)?.Data.Length ?? 0)) > 201326592L))
            _cache.RemoveAt(0);
        return image;
        }
        finally
        {
            _decoders.Release();
        }
    }
    /// <summary>
    /// Wraps in both directions. Example: with 5 items, index 0 and delta −1 give (0 − 1 + 5) % 5 =
    /// 4.
    /// </summary>
    void Step(ComboBox selector, int delta)
    {
        if (_items.Count > 0) selector.SelectedIndex = (selector.SelectedIndex + delta + _items.Count) % _items.Count;
    }
    /// <summary>
    /// The button's Tag "1" steps forward; any other tag steps back.
    /// </summary>
    void StepA_OnClick(object sender, RoutedEventArgs e) => Step(SelectA, ((Button)sender).Tag as string == "1" ? 1 : -1);
    void StepB_OnClick(object sender, RoutedEventArgs e) => Step(SelectB, ((Button)sender).Tag as string == "1" ? 1 : -1);
    /// <summary>
    /// Swaps under _updating so only one Refresh runs. The per-pane zoom states stay where they
    /// are.
    /// </summary>
    void Swap_OnClick(object sender, RoutedEventArgs e)
    {
        _updating = true;
        var a = SelectA.SelectedIndex;
        SelectA.SelectedIndex = SelectB.SelectedIndex;
        SelectB.SelectedIndex = a;
        _updating = false;
        Refresh();
    }
    /// <summary>
    /// Clamped to 1.._total, so stepping past either end does nothing.
    /// </summary>
    void StepFrame(int delta)
    {
        long frame = Math.Clamp(_frame + delta, 1, _total);
        if (frame == _frame) return;
        _frame = frame;
        Refresh();
    }
    void PrevFrame_OnClick(object sender, RoutedEventArgs e) => StepFrame(-1);
    void NextFrame_OnClick(object sender, RoutedEventArgs e) => StepFrame(1);
    void Shortcut_OnClick(object sender, RoutedEventArgs e) => ShortcutPopup.IsOpen = !ShortcutPopup.IsOpen;
    /// <summary>
    /// Runs as PreviewKeyDown on the whole window. Keys are ignored while a dropdown is open or the
    /// raw panel has focus, so those controls receive them. Keys not listed return without being
    /// marked handled.
    /// </summary>
    void Window_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (SelectA.IsDropDownOpen || SelectB.IsDropDownOpen || RawOptions.IsKeyboardFocusWithin) return;
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
        {
            var files = PathInput.ClipboardFiles(true);
            if (files.Length > 0) AddFiles(files);
            e.Handled = true;
            return;
        }
        // Ctrl+0 and Ctrl+1 first move the target to the pane under the pointer.
        if (e.Key is Key.D0 or Key.D1 && Keyboard.Modifiers == ModifierKeys.Control &&
            (PaneA.IsMouseOver || PaneB.IsMouseOver)) _activeB = PaneB.IsMouseOver;
        switch (e.Key)
        {
            // Escape first closes the shortcut popup; only a later Escape closes the window.
            case Key.Escape when ShortcutPopup.IsOpen:
                ShortcutPopup.IsOpen = false;
                break;
            case Key.Escape:
                Close();
                break;
            case Key.D0 when Keyboard.Modifiers == ModifierKeys.Control:
                Fit_OnClick(sender, e);
                break;
            case Key.D1 when Keyboard.Modifiers == ModifierKeys.Control:
                Actual_OnClick(sender, e);
                break;
            case Key.Left or Key.Right:
                // Plain arrows step A and Shift+arrows step B.
                _activeB = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
                Step(_activeB ? SelectB : SelectA, e.Key == Key.Left ? -1 : 1);
                break;
            case Key.Space:
                Swap_OnClick(sender, e);
                break;
            case Key.Up:
                StepFrame(-1);
                break;
            case Key.Down:
                StepFrame(1);
                break;
            case Key.H when Keyboard.Modifiers == ModifierKeys.None:
                HistogramToggle.IsChecked = !(HistogramToggle.IsChecked ?? false);
                break;
            case Key.F1:
                Shortcut_OnClick(sender, e);
                break;
            default:
                return;
        }
        e.Handled = true;
    }
    /// <summary>
    /// Turning independent mode on copies the shared view into B's view so B stays where it was.
    /// Turning it off while B is active copies B's view into the shared one. ImageB is then moved
    /// to the matching transform.
    /// </summary>
    void IndependentZoom_OnChanged(object sender, RoutedEventArgs e)
    {
        if (Independent) _right.CopyFrom(_left);
        else if (_activeB) _left.CopyFrom(_right);
        ImageB.RenderTransform = Independent ? _right.Transform : _left.Transform;
        ScaleLabel.Visibility = Independent ? Visibility.Collapsed : Visibility.Visible;
        ScaleA.Visibility = ScaleB.Visibility = Independent ? Visibility.Visible : Visibility.Collapsed;
        UpdateViews();
        UpdateInfo(null);
    }
    void Fit_OnClick(object sender, RoutedEventArgs e)
    {
        Active.Fit = true;
        UpdateViews();
        UpdateInfo(null);
    }
    void Panes_OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdateViews();
    /// <summary>
    /// In linked mode the fit box is the larger width and height of the two images, so one scale
    /// shows both whole. Example: A at 1920×1080 and B at 640×480 fit as 1920×1080.
    /// </summary>
    void UpdateViews()
    {
        if (ImageA.Source is null || ImageB.Source is null) return;
        if (Independent)
        {
            Fit(_left, PaneA, ImageA.Source.Width, ImageA.Source.Height);
            Fit(_right, PaneB, ImageB.Source.Width, ImageB.Source.Height);
            ScaleA.Text = $"{_left.Scale:P0}";
            ScaleB.Text = $"{_right.Scale:P0}";
        }
        else
        {
            Fit(_left, PaneA, Math.Max(ImageA.Source.Width, ImageB.Source.Width),
                Math.Max(ImageA.Source.Height, ImageB.Source.Height));
            ScaleLabel.Text = $"{_left.Scale:P0}";
        }
        PositionRoi();
    }
    /// <summary>
    /// Keeps the point under the cursor fixed. Example: at (400,300), offset (0,0), scale 1→2 gives
    /// offset (−400,−300), so pixel 400 maps to −400 + 400×2 = 400 again.
    /// </summary>
    void Zoom(Point at, double scale)
    {
        if (ImageA.Source is null) return;
        var view = Active;
        view.Fit = false;
        view.Offset = (Vector)at - ((Vector)at - view.Offset) * (scale / view.Scale);
        view.Scale = scale;
        view.Apply();
        PositionRoi();
        (Independent ? (_activeB ? ScaleB : ScaleA) : ScaleLabel).Text = $"{scale:P0}";
        _hoverB = _activeB;
        UpdateInfo(at);
    }
    void Actual_OnClick(object sender, RoutedEventArgs e)
    {
        var pane = _activeB ? PaneB : PaneA;
        Zoom(new Point(pane.ActualWidth / 2, pane.ActualHeight / 2), 1);
    }
    void Pane_OnWheel(object sender, MouseWheelEventArgs e)
    {
        _activeB = sender == PaneB;
        // Each notch multiplies the scale by 1.25 or 0.8, and 1.25 × 0.8 = 1. The result is
        // clamped to 0.001–1024.
        Zoom(e.GetPosition((Canvas)sender), Math.Clamp(Active.Scale * (e.Delta > 0 ? 1.25 : 0.8), 0.001, 1024));
        e.Handled = true;
    }
    /// <summary>
    /// The position is taken relative to the image, so it is in pixel coordinates. In ROI mode, a
    /// press inside the existing region moves it. Shift always draws a new region. Without either,
    /// a double-click fits the view and a single press starts a pan with the mouse captured.
    /// </summary>
    void Pane_OnDown(object sender, MouseButtonEventArgs e)
    {
        _activeB = sender == PaneB;
        bool draw = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var point = e.GetPosition(_activeB ? ImageB : ImageA);
        bool move = RoiMode.IsChecked == true && !_roi.IsEmpty && !draw &&
            point.X >= _roi.X && point.X < _roi.X + _roi.Width &&
            point.Y >= _roi.Y && point.Y < _roi.Y + _roi.Height;
        if (!_busy && (RoiMode.IsChecked == true || draw) && ImageA.Source is not null && ImageB.Source is not null)
        {
            _selection = new RoiSelection(point, move ? _roi : Int32Rect.Empty);
            _drawingRoi = true;
            ((Canvas)sender).CaptureMouse();
            DrawRoi(point);
            e.Handled = true;
            return;
        }
        if (e.ClickCount == 2)
        {
            Fit_OnClick(sender, e);
            return;
        }
        var pane = (Canvas)sender;
        Focus();
        _drag = e.GetPosition(pane);
        pane.CaptureMouse();
    }
    /// <summary>
    /// Draws the final rectangle, then shows the histogram at once instead of waiting for the
    /// timer.
    /// </summary>
    void Pane_OnUp(object sender, MouseButtonEventArgs e)
    {
        if (_drawingRoi)
        {
            DrawRoi(e.GetPosition(sender == PaneA ? ImageA : ImageB));
            _drawingRoi = false;
            ShowRoiHistogram();
        }
        ((Canvas)sender).ReleaseMouseCapture();
    }
    void Pane_OnLeave(object sender, MouseEventArgs e) => UpdateInfo(null);
    /// <summary>
    /// While drawing an ROI only the region updates. While panning, the active offset moves by the
    /// pointer difference, but Apply waits for the next rendered frame. Moves within one frame only
    /// update _hover, because a single RenderPointer is hooked per frame.
    /// </summary>
    void Pane_OnMove(object sender, MouseEventArgs e)
    {
        var pane = (Canvas)sender;
        _hoverB = sender == PaneB;
        var point = e.GetPosition(pane);
        if (_drawingRoi && pane.IsMouseCaptured)
        {
            DrawRoi(e.GetPosition(sender == PaneA ? ImageA : ImageB));
            return;
        }
        if (pane.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
        {
            _activeB = _hoverB;
            Active.Fit = false;
            Active.Offset += point - _drag;
            _drag = point;
            _pendingPan = true;
        }
        _hover = point;
        if (_pendingMove) return;
        _pendingMove = true;
        CompositionTarget.Rendering += RenderPointer;
    }
    /// <summary>
    /// Unhooks itself so it runs once per hook. The right view is applied only in independent mode,
    /// because otherwise no image uses it.
    /// </summary>
    void RenderPointer(object? sender, EventArgs e)
    {
        CompositionTarget.Rendering -= RenderPointer;
        _pendingMove = false;
        if (_pendingPan)
        {
            _left.Apply();
            if (Independent) _right.Apply();
            PositionRoi();
            _pendingPan = false;
        }
        UpdateInfo(_hover);
    }
    /// <summary>
    /// Converts the pointer to a pixel through the hovered pane's view and samples both images at
    /// that same pixel. Example: pointer (250,130), offset (50,30) and scale 4 give (200,100)/4, so
    /// x = 50 and y = 25. Floor makes positions left of or above the image negative, which Sample
    /// treats as outside.
    /// </summary>
    void UpdateInfo(Point? point)
    {
        _hover = point;
        GridA.Refresh();
        GridB.Refresh();
        if (_busy) return;
        var view = Independent && _hoverB ? _right : _left;
        var p = (point ?? new Point()) - view.Offset;
        int x = (int)Math.Floor(p.X / view.Scale), y = (int)Math.Floor(p.Y / view.Scale);
        Sample(ImageA, InfoA, MarkerA, SelectA, point, x, y);
        Sample(ImageB, InfoB, MarkerB, SelectB, point, x, y);
    }
    /// <summary>
    /// Builds the size text, adds the Bayer pattern and bit depth for raw Bayer input, and adds the
    /// frame position for multi-frame items. It adds the pixel value and places the marker only
    /// when the pixel lies inside this bitmap.
    /// </summary>
    void Sample(Image image, TextBlock label, FrameworkElement marker, ComboBox selector,
        Point? point, int x, int y)
    {
        if (image.Source is not BitmapSource bitmap || selector.SelectedItem is not Item item) return;
        string text = $"{bitmap.PixelWidth} × {bitmap.PixelHeight}";
        if (item.Kind == MediaFile.InputKind.Raw && item.Spec.Bayer != BayerPattern.None)
            text += $"   {item.Spec.Bayer} · {item.Spec.EffectiveBitDepth} bit";
        if (item.Count > 1) text += $"   {Math.Min(_frame, item.Count)}/{item.Count}";
        if (point is null || x < 0 || y < 0 || x >= bitmap.PixelWidth || y >= bitmap.PixelHeight)
        {
            marker.Visibility = Visibility.Collapsed;
            label.Text = text;
            return;
        }
        // Without PixelSource data, bytes 2, 1 and 0 are printed as R, G and B, so the bitmap is
        // read as blue-first 32-bit.
        bitmap.CopyPixels(new Int32Rect(x, y, 1, 1), _pixel, 4, 0);
        var pixel = PixelSource.Get(bitmap);
        label.Text = pixel is null
            ? $"({x}, {y})   R={_pixel[2]} G={_pixel[1]} B={_pixel[0]}"
            : $"({x}, {y})   {pixel.Read(x, y, false)}";
        if (marker.RenderTransform is not TranslateTransform transform)
            marker.RenderTransform = transform = new TranslateTransform();
        var view = Independent && image == ImageB ? _right : _left;
        // At scale 40 or more the marker sits near the pixel's top-left corner instead of its
        // centre. Example: scale 50 and x = 10 give 10.12 × 50 − 4.5 = 501.5.
        double offset = view.Scale >= 40 ? 0.12 : 0.5;
        transform.X = view.Offset.X + (x + offset) * view.Scale - marker.Width / 2;
        transform.Y = view.Offset.Y + (y + offset) * view.Scale - marker.Height / 2;
        marker.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Key tells the U and V views of one path apart. Modified is read once at construction so
    /// AddItems can detect changed files. Kind is detected when first needed, Video holds reusable
    /// open media, and Count stays 1 until a media load sets it.
    /// </summary>
    sealed class Item(string path, ImageSpec spec)
    {
        public string Path { get; } = path;
        public ImageSpec Spec { get; } = spec;
        public YuvView Channel { get; init; } = YuvView.Y;
        public string Key => Channel == YuvView.Y ? Path : Path + "|" + Channel;
        public string Name => (Channel == YuvView.Y ? "" : Channel + "  ·  ") + System.IO.Path.GetFileName(Path);
        public override string ToString() => Name;
        public DateTime Modified { get; } = File.GetLastWriteTimeUtc(path);
        public MediaFile.InputKind? Kind { get; set; }
        public MediaFile? Video { get; set; }
        public long Count { get; set; } = 1;
    }
    /// <summary>
    /// Apply builds a uniform scale followed by a translation, so pane = pixel × Scale + Offset.
    /// While Fit is true, Fit recomputes both values on each UpdateViews. Zooming or panning clears
    /// it.
    /// </summary>
    sealed class PaneState
    {
        public readonly MatrixTransform Transform = new();
        public double Scale = 1;
        public Vector Offset;
        public bool Fit = true;
        /// <summary>
        /// Copies values only; each PaneState keeps its own Transform object.
        /// </summary>
        public void CopyFrom(PaneState other) => (Scale, Offset, Fit) = (other.Scale, other.Offset, other.Fit);
        public void Apply() => Transform.Matrix = new Matrix(Scale, 0, 0, Scale, Offset.X, Offset.Y);
    }
}
