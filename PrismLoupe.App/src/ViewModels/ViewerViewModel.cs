/*
 * Drives a viewer for raw and decoded image or video frames: the user's size and pixel-layout
 * fields become an ImageSpec, MediaFile opens the path into a FileSource, and LoadFrameAsync
 * reads, renders and caches frames as frozen bitmaps. Navigation commands, the play timer and
 * channel changes all funnel into LoadFrameAsync, which shares _source, _preview, OriginalFrame
 * and the small frame cache. Pixel readouts and the histogram read _preview and OriginalFrame, so
 * they reflect the last completed load. Histogram scans, checksums and export go through
 * coordinator wrappers built in the constructor, and comparison helpers reuse the same rendering
 * path for a second file.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrismLoupe.App.Controls;
using PrismLoupe.App.Services;
using System.Windows;
using System.Windows.Media.Imaging;
using PrismLoupe.Core.Analysis;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.IO;
using PrismLoupe.Core.Operations;
using PrismLoupe.Core.Settings;
using PrismLoupe.Processing.Color;

namespace PrismLoupe.App.ViewModels;

public sealed partial class ViewerViewModel : ObservableObject, IDisposable
{
	private MediaFile? _media;
	/// <summary>
	/// Zero-based index of the frame on screen; -1 means nothing is shown yet, so the first
	/// LoadFrameAsync is never skipped as already displayed.
	/// </summary>
	private long _displayedIndex = -1;
	public IReadOnlyList<BayerPattern> BayerPatterns { get; } = Enum.GetValues<BayerPattern>();
	[ObservableProperty] private string _rawHint = "None 为普通灰度，Bayer 请选择左上角 2 × 2 排列。";
	public IReadOnlyList<PixelFormatId> Formats { get; } = Enum.GetValues<PixelFormatId>();
	public IReadOnlyList<ByteOrder> ByteOrders { get; } = Enum.GetValues<ByteOrder>();
	public IReadOnlyList<BitAlignment> BitAlignments { get; } = Enum.GetValues<BitAlignment>();
	[ObservableProperty] private BayerPattern _bayer;
	[ObservableProperty] private PixelFormatId _pixelFormat;
	[ObservableProperty] private ByteOrder _byteOrder;
	[ObservableProperty] private BitAlignment _bitAlignment;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(FileOptionsTag))] private bool _fileOptionsOpen = true;
	[ObservableProperty] private string _filePath = string.Empty;
	[ObservableProperty] private string _exportPath = string.Empty;
	[ObservableProperty] private int _width = 1920, _height = 1080, _effectiveBitDepth = 8, _storageBitDepth = 8;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasMultipleFrames))] private long _frameCount;
	[ObservableProperty] private long _tailBytes, _frameSizeBytes, _currentFrameOneBased = 1;
	[ObservableProperty] private double _minimum, _maximum, _mean;
	[ObservableProperty] private BitmapSource? _bitmap;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(MarkerX), nameof(MarkerY), nameof(MarkerSize))] private double _zoom = 1.0;
	[ObservableProperty] private string _status = "RAW 请确认尺寸和像素格式。";
	[ObservableProperty] private string _pixelInfo = "—";
	[ObservableProperty] private string _currentMd5 = "—";
	[ObservableProperty] private bool _isLoading;
	[ObservableProperty] private long _histogramSampleEvery = 1;
	[ObservableProperty] private string _histogramMode = "当前帧 · 精确";
	[ObservableProperty] private bool _isHistogramEnabled;
	[ObservableProperty] private bool _isDetailsVisible = true;
	[ObservableProperty] private bool _isPlaying;
	[ObservableProperty] private System.Windows.Media.PointCollection _histogramCurvePoints = [];
	[ObservableProperty] private string _histogramRangeStart = "0";
	[ObservableProperty] private string _histogramRangeEnd = "255";
	public IReadOnlyList<string> Md5Scopes { get; } = ["当前帧", "整个文件"];
	[ObservableProperty, NotifyPropertyChangedFor(nameof(Md5Description))] private string _md5Scope = "当前帧";
	[ObservableProperty] private bool _hasYuv;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(MarkerX))] private int _sampleX;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(MarkerY))] private int _sampleY;
	[ObservableProperty] private YuvView _channel;
	[ObservableProperty] private bool _pixelPinned;
	private CancellationTokenSource? _loadCancellation, _histogramCancellation;
	private FileSource? _source;
	private PreviewFrame? _preview;
	/// <summary>
	/// Least-recently-used frame cache: _cache holds the rendered frames and _cacheOrder keeps
	/// their indices from oldest at the front to newest at the back.
	/// </summary>
	private readonly Dictionary<long, DisplayFrame> _cache = [];
	private readonly LinkedList<long> _cacheOrder = [];
	private readonly IFrameLayoutCalculator _calculator;
	private readonly IFrameReader _reader;
	private readonly IPreviewRenderer _renderer;
	private readonly IHistogramService _histograms;
	private readonly IChecksumService _checksums;
	private readonly IFrameExporter _exporter;
	private readonly IRecentFileService _recentFiles;
	private readonly ISettingsService _settings;
	private readonly System.Windows.Threading.DispatcherTimer _playTimer;

	/// <summary>
	/// When a decoded file is open and the fields still match the spec its decoding produced, the
	/// raw settings remembered at open time are returned instead, so reopening does not take the
	/// decoded layout as raw input.
	/// </summary>
	internal ImageSpec RawSpec => _media?.IsDecoded == true
		&& CreateSpec() == _media.Source.ImageSpec
		&& _lastRaw is not null
		? _lastRaw
		: CreateSpec();

	internal string? LoadedPath => _media?.OriginalPath;
	internal FileSource? LoadedSource => _source;
	internal long DisplayedIndex => _displayedIndex;
	/// <summary>
	/// Spec snapshot taken in OpenAsync before opening, used by RawSpec.
	/// </summary>
	private ImageSpec? _lastRaw;
	internal byte[]? OriginalFrame { get; private set; }
	internal ValueTask<FrameBuffer> ReadOriginalAsync(FileSource source, long index, CancellationToken token) => _reader.ReadFrameAsync(source, index, null, token);
	/// <summary>
	/// Tuple assignment sets PixelFormat before EffectiveBitDepth and Bayer, so the defaults
	/// OnPixelFormatChanged writes are then overwritten by the spec's own values; StorageBitDepth
	/// is not assigned here and only follows a PixelFormat change.
	/// </summary>
	private void ApplySpec(ImageSpec spec) => (Width, Height, PixelFormat, EffectiveBitDepth, ByteOrder, BitAlignment, Bayer) = (spec.Width, spec.Height, spec.PixelFormat, spec.EffectiveBitDepth, spec.ByteOrder, spec.BitAlignment, spec.Bayer);
	/// <summary>
	/// Below zoom 40 the marker is a fixed 16-unit box; at 40 and above it matches one pixel. For
	/// example, zoom 2 and SampleX 10 give MarkerX 10.5 × 2 − 8 = 13, centred on that pixel.
	/// </summary>
	public double MarkerSize => Zoom >= 40 ? Zoom : 16;
	public double MarkerX => (SampleX + 0.5) * Zoom - MarkerSize / 2;
	public double MarkerY => (SampleY + 0.5) * Zoom - MarkerSize / 2;
	public string? FileOptionsTag => FileOptionsOpen ? "Open" : null;
	[RelayCommand] private void ToggleFileOptions() => FileOptionsOpen = !FileOptionsOpen;
	public bool HasMultipleFrames => FrameCount > 1;
	public string HistogramToggleText => IsHistogramEnabled ? "隐藏直方图" : "显示直方图";
	public string DetailsToggleText => IsDetailsVisible ? "收起信息" : "展开信息";
	public string PlayToggleText => IsPlaying ? "暂停" : "播放";
	public string Md5Description => Md5Scope == "整个文件" ? "校验整个输入文件，包含尾部不足一帧的数据。" : $"校验当前显示的第 {CurrentFrameOneBased} 帧。";
	public ViewerViewModel(IFrameLayoutCalculator calculator, IFrameReader reader, IPreviewRenderer renderer, IHistogramService histograms, IChecksumService checksums, IFrameExporter exporter, IRecentFileService recentFiles, IAppTaskRunner tasks, ISettingsService settings)
	{
		_calculator = calculator;
		_reader = reader;
		_renderer = renderer;
		// Histogram, checksum and export services are wrapped with the task runner; the raw
		// services are not kept.
		_histograms = new HistogramTaskService(histograms, tasks);
		_checksums = new ChecksumTaskService(checksums, tasks);
		_exporter = new ExportTaskService(exporter, tasks);
		_recentFiles = recentFiles;
		_settings = settings;
		// Assigned to the backing field, so OnIsHistogramEnabledChanged does not run during
		// construction.
		_isHistogramEnabled = settings.Current.ViewerValue.ShowHistogram;
		_playTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
		// Each 250 ms tick advances one frame, wrapping from the last to the first, and skips the
		// tick while a load is still running.
		_playTimer.Tick += async (_, _) =>
		{
			if (!IsLoading && FrameCount > 0)
				await NavigateAsync(CurrentFrameOneBased >= FrameCount ? 1 : CurrentFrameOneBased + 1);
		};
	}

	[RelayCommand(IncludeCancelCommand = true)]
	private async Task OpenAsync(CancellationToken token)
	{
		FilePath = PathInput.Clean(FilePath);
		if (!File.Exists(FilePath))
		{
			Status = "文件不存在。";
			MessageBox.Show(Status, "无法打开文件", MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}
		try
		{
			// Playback, a running histogram scan and any frame load are stopped first so they do
			// not act on the file being replaced.
			IsPlaying = false;
			_histogramCancellation?.Cancel();
			_loadCancellation?.Cancel();
			IsLoading = false;
			Status = MediaFile.IsVideo(FilePath) ? "正在解码视频到临时目录…" : "正在读取…";
			var spec = RawSpec;
			// Keeps the user's raw settings before a decoded video replaces the fields with its
			// own spec.
			_lastRaw = spec;
			var media = await MediaFile.OpenAsync(FilePath, spec, _calculator, token);
			_media?.Dispose();
			_media = media;
			_source = media.Source;
			spec = _source.ImageSpec;
			ApplySpec(spec);
			_displayedIndex = -1;
			OriginalFrame = null;
			PixelPinned = false;
			// YUV mode is chosen by whether the first plane is Y; other layouts force the channel
			// back to Color.
			HasYuv = _source.FrameLayout.Planes[0].Component == PlaneComponent.Luma;
			if (!HasYuv) Channel = YuvView.Color;
			Bitmap = null;
			_preview = null;
			CurrentMd5 = PixelInfo = "—";
			FrameCount = _source.CompleteFrameCount;
			TailBytes = _source.TailBytes;
			FrameSizeBytes = _source.FrameLayout.FrameSizeBytes;
			CurrentFrameOneBased = 1;
			// Cached frames belong to the old source, so the cache is emptied before the first
			// load.
			_cache.Clear();
			_cacheOrder.Clear();
			await _recentFiles.AddAsync(media.OriginalPath, token);
			await LoadFrameAsync(0, token);
			// A null Bitmap here means the first frame did not load, so the options panel stays
			// open.
			if (Bitmap is not null)
			{
				FileOptionsOpen = false;
				var hint = HasYuv ? " · 右键锁定取样点" : spec.Bayer == BayerPattern.None ? "" : $" · Bayer {spec.Bayer}";
				Status = $"{Path.GetFileName(media.OriginalPath)} · {FrameCount:N0} 帧{hint}";
			}
		}
		catch (OperationCanceledException) { Status = "打开已取消。"; }
		catch (Exception exception)
		{
			FileOptionsOpen = true;
			Status = "打开失败：" + exception.Message;
			// Restores the path of the file still open, which also reruns the file-name hint.
			if (_media is not null) FilePath = _media.OriginalPath;
		}
	}
	internal Task<MediaFile> OpenComparisonAsync(string path, ImageSpec spec, MediaFile.InputKind kind, CancellationToken token) =>
		MediaFile.OpenAsync(path, spec, _calculator, kind, token);
	internal async Task<BitmapSource> ReadComparisonAsync(FileSource source, long index, CancellationToken token, YuvView channel = YuvView.Y)
	{
		using var buffer = await _reader.ReadFrameAsync(source, index, null, token).ConfigureAwait(false);
		return ComparisonBitmap(buffer.Memory.Span, source.ImageSpec, source.FrameLayout, token, channel);
	}
	internal BitmapSource ComparisonImage(string path, CancellationToken token)
	{
		var (spec, bytes) = MediaFile.ReadImage(path, forDisplay: true);
		token.ThrowIfCancellationRequested();
		if (spec.PixelFormat == PixelFormatId.Bgra32)
			return CreateBitmap(spec.Width, spec.Height, bytes);
		return ComparisonBitmap(bytes, spec, _calculator.Calculate(spec), token);
	}
	/// <summary>
	/// Picks one of three renderers: a single YUV channel, the viewer render for formats ordered up
	/// to GrayS32, or the color renderer for the rest. A copy of the bytes is attached to gray or Y
	/// images for pixel readouts.
	/// </summary>
	private BitmapSource ComparisonBitmap(ReadOnlySpan<byte> frame, ImageSpec spec, FrameLayout layout, CancellationToken token, YuvView channel = YuvView.Y)
	{
		token.ThrowIfCancellationRequested();
		var pixels = channel != YuvView.Y && layout.Planes[0].Component == PlaneComponent.Luma
			? YuvConverter.RenderChannel(frame, spec, layout, channel, token)
			: spec.PixelFormat <= PixelFormatId.GrayS32 ? RenderViewerFrame(frame, spec).Bgra32
			: PrismLoupe.Processing.Analysis.PreviewRenderer.RenderColorPixels(frame, spec, layout, token);
		token.ThrowIfCancellationRequested();
		var bitmap = CreateBitmap(spec.Width, spec.Height, pixels);
		if (layout.Planes[0].Component is PlaneComponent.Gray or PlaneComponent.Luma)
			PixelSource.Attach(bitmap, new PixelSource(frame.ToArray(), spec, layout, channel));
		return bitmap;
	}
	private static BitmapSource CreateBitmap(int width, int height, byte[] pixels)
	{
		// Stride is four bytes per pixel for Bgra32. Freezing lets the bitmap built inside
		// Task.Run be used on the UI thread.
		var bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4);
		bitmap.Freeze();
		return bitmap;
	}
	public void Dispose() { _playTimer.Stop(); OpenCommand.Cancel(); _loadCancellation?.Cancel(); _histogramCancellation?.Cancel(); _media?.Dispose(); }
	/// <summary>
	/// Previous and Next clamp to 1 and FrameCount; NavigateAsync then rejects anything out of
	/// range, including any index when FrameCount is 0.
	/// </summary>
	[RelayCommand] private Task PreviousAsync() => NavigateAsync(Math.Max(1, CurrentFrameOneBased - 1));
	[RelayCommand] private Task NextAsync() => NavigateAsync(Math.Min(FrameCount, CurrentFrameOneBased + 1));
	[RelayCommand] private Task FirstAsync() => NavigateAsync(1);
	[RelayCommand] private Task LastAsync() => NavigateAsync(FrameCount);
	/// <summary>
	/// Reloads whatever number was typed into CurrentFrameOneBased.
	/// </summary>
	[RelayCommand(AllowConcurrentExecutions = true)] private Task JumpAsync() => NavigateAsync(CurrentFrameOneBased);
	[RelayCommand] private void Fit() => Zoom = 0.75;
	[RelayCommand] private void ActualSize() => Zoom = 1;
	/// <summary>
	/// Each step multiplies or divides by 1.25 (1 → 1.25 → 1.5625), bounded to 0.05–64.
	/// </summary>
	[RelayCommand] private void ZoomIn() => Zoom = Math.Min(64, Zoom * 1.25);
	[RelayCommand] private void ZoomOut() => Zoom = Math.Max(0.05, Zoom / 1.25);
	[RelayCommand] private void ToggleHistogram() => IsHistogramEnabled = !IsHistogramEnabled;
	[RelayCommand] private void ToggleDetails() => IsDetailsVisible = !IsDetailsVisible;
	[RelayCommand] private void TogglePlay() => IsPlaying = !IsPlaying;
	private async Task NavigateAsync(long oneBased) { if (_source is null || oneBased < 1 || oneBased > FrameCount) return; CurrentFrameOneBased = oneBased; await LoadFrameAsync(oneBased - 1, CancellationToken.None); }
	private async Task LoadFrameAsync(long index, CancellationToken external, bool refresh = false)
	{
		var source = _source; if (source is null) return;
		// Skips reloading the frame already shown unless a refresh is forced or a load is still in
		// flight.
		if (!refresh && !IsLoading && _displayedIndex == index) return;
		// Cancels the previous load; the new source is linked to the caller's token, so either can
		// stop this load.
		_loadCancellation?.Cancel(); _loadCancellation?.Dispose();
		_loadCancellation = CancellationTokenSource.CreateLinkedTokenSource(external);
		var token = _loadCancellation.Token;
		try
		{
			IsLoading = true;
			// On a cache miss the frame is read, rendered off the UI thread, and its raw bytes
			// copied so they outlive the pooled buffer disposed at the end of the using block.
			if (!_cache.TryGetValue(index, out var display))
				using (var buffer = await _reader.ReadFrameAsync(source, index, null, token))
				{
					display = await Task.Run(() =>
					{
						var rendered = RenderViewerFrame(buffer.Memory.Span, source.ImageSpec);
						token.ThrowIfCancellationRequested();
						var original = buffer.Memory.ToArray();
						var image = CreateBitmap(rendered.Width, rendered.Height, rendered.Bgra32);
						if (source.FrameLayout.Planes[0].Component is PlaneComponent.Gray or PlaneComponent.Luma)
							PixelSource.Attach(image, new PixelSource(original, source.ImageSpec, source.FrameLayout, YuvView.Y));
						return new DisplayFrame(rendered, image, original);
					}, token);
					token.ThrowIfCancellationRequested();
					AddCache(index, display);
				}
			var channel = Channel;
			var image = display.Bitmap;
			var yuv = display.Original;
			// Channel views other than Color are rendered from the cached raw bytes on each load and
			// are not cached themselves.
			if (HasYuv && channel != YuvView.Color)
			{
				image = await Task.Run(() =>
				{
					var pixels = YuvConverter.RenderChannel(
						yuv, source.ImageSpec, source.FrameLayout, channel, token);
					return CreateBitmap(source.ImageSpec.Width, source.ImageSpec.Height, pixels);
				}, token);
				token.ThrowIfCancellationRequested();
				PixelSource.Attach(image, new PixelSource(yuv, source.ImageSpec, source.FrameLayout, channel));
			}
			_displayedIndex = index; _preview = display.Preview; OriginalFrame = display.Original; Bitmap = image;
			Minimum = _preview.Statistics.Minimum; Maximum = _preview.Statistics.Maximum; Mean = _preview.Statistics.Mean;
			if (PixelPinned) ShowPixel(SampleX, SampleY); else PixelInfo = "—";
			if (IsHistogramEnabled) ShowHistogram(Histogram(_preview), "当前帧 · 精确");
			CurrentFrameOneBased = index + 1;
			Status = $"{Path.GetFileName(_media?.OriginalPath)} · 第 {index + 1} 帧 / {FrameCount}";
		}
		catch (OperationCanceledException) { }
		catch (Exception exception) { if (!token.IsCancellationRequested) Status = "加载失败：" + exception.Message; }
		finally { if (_loadCancellation.Token == token) IsLoading = false; }
	}
	[RelayCommand]
	private async Task ScanAllHistogramAsync()
	{
		if (_source is null) return;
		// Enabling first shows the current-frame histogram; the scan result then replaces it.
		IsHistogramEnabled = true;
		_histogramCancellation?.Cancel(); _histogramCancellation?.Dispose(); _histogramCancellation = new CancellationTokenSource();
		try
		{
			Status = "正在扫描全部帧直方图…";
			// Every HistogramSampleEvery-th frame is scanned; 1 scans all frames.
			var result = await _histograms.ScanGrayAsync(_source, HistogramSampleEvery, null, _histogramCancellation.Token);
			ShowHistogram(result.Bins, result.IsSampled ? $"全部帧 · 采样 1/{HistogramSampleEvery}" : "全部帧 · 精确");
			Status = $"直方图完成：扫描 {result.FramesScanned}/{result.TotalFrames} 帧";
		}
		catch (OperationCanceledException) { Status = "直方图扫描已取消。"; }
		catch (Exception exception) { Status = "直方图失败：" + exception.Message; }
	}
	[RelayCommand] private void CancelHistogram() => _histogramCancellation?.Cancel();
	[RelayCommand]
	private async Task ComputeMd5Async(CancellationToken token)
	{
		if (_source is null) return;
		try
		{
			Status = "正在计算" + Md5Scope + " MD5…";
			// The whole-file scope hashes the file at the original path, so bytes after the last
			// full frame are included; the other scope hashes the displayed frame, whatever number
			// has been typed but not yet jumped to.
			var result = Md5Scope == "整个文件"
				? await _checksums.ComputeWholeFileMd5Async(_media!.OriginalPath, null, token)
				: await _checksums.ComputeFrameMd5Async(_source, _displayedIndex, null, token);
			CurrentMd5 = result;
			Status = Md5Scope + " MD5 计算完成。";
		}
		catch (Exception exception)
		{
			Status = "MD5 失败：" + exception.Message;
			MessageBox.Show(Status, "MD5 计算失败", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}
	[RelayCommand]
	private async Task ExportCurrentAsync(CancellationToken token)
	{
		ExportPath = PathInput.Clean(ExportPath);
		var source = _source;
		if (source is null || string.IsNullOrWhiteSpace(ExportPath)) { Status = "请填写导出路径。"; return; }
		try
		{
			// The overwrite setting is read at each export, so a change applies to the next
			// export.
			var overwrite = _settings.Current.ProcessingValue.OverwriteExisting
				? OverwritePolicy.Overwrite
				: OverwritePolicy.Skip;
			// Covers only the displayed frame: frame 3 gives the pair (2, 3).
			var range = new FrameRange(_displayedIndex, _displayedIndex + 1);
			var output = await MediaFile.WriteAsync(
				ExportPath, source.ImageSpec, 1, overwrite,
				async raw => (await _exporter.ExportCombinedAsync(source, range, raw, overwrite, null, token)).OutputPaths.Single(), token);
			Status = "当前帧已导出：" + output;
		}
		catch (Exception exception) { Status = "导出失败：" + exception.Message; }
	}
	/// <summary>
	/// Hover updates are ignored while a sample point is pinned.
	/// </summary>
	public void UpdatePixelInfo(int x, int y) { if (!PixelPinned) ShowPixel(x, y); }
	public void TogglePixelPin(int x, int y)
	{
		// The unsigned casts also reject negative coordinates; −1 becomes a huge value and fails
		// the bounds check.
		if (_preview is null || (uint)x >= _preview.Width || (uint)y >= _preview.Height) return;
		PixelPinned = !PixelPinned; SampleX = x; SampleY = y; ShowPixel(x, y);
	}
	private void ShowPixel(int x, int y)
	{
		if (_preview is null || (uint)x >= _preview.Width || (uint)y >= _preview.Height) { PixelInfo = "—"; return; }
		// Bgra32 offset: x 3, y 2, width 10 gives (2 × 10 + 3) × 4 = 92, with blue at 92, green at
		// 93, red at 94 and alpha at 95.
		var index = (y * _preview.Width + x) * 4; var pixel = _preview.Bgra32;
		var text = (PixelPinned ? "已锁定  " : "") + $"({x}, {y})";
		if (HasYuv && OriginalFrame is not null && _source is not null)
		{
			var (yy, uu, vv, cx, cy) = YuvConverter.ReadPixel(
				OriginalFrame, _source.ImageSpec, _source.FrameLayout, x, y);
			text += $"  Y={yy} U={uu} V={vv}  UV({cx}, {cy})";
			// RGB comes from _preview, the full render, so it is shown only when the Color view is
			// on screen.
			if (Channel == YuvView.Color)
				text += $"  R={pixel[index + 2]} G={pixel[index + 1]} B={pixel[index]}";
		}
		else text += $"  R={pixel[index + 2]} G={pixel[index + 1]} B={pixel[index]} A={pixel[index + 3]}";
		PixelInfo = text;
	}
	/// <summary>
	/// Prefers the Y histogram and otherwise takes the first one the preview holds.
	/// </summary>
	private static long[] Histogram(PreviewFrame frame) => frame.Histograms.GetValueOrDefault("Y") ?? frame.Histograms.Values.First();
	private void ShowHistogram(long[] bins, string mode)
	{
		var (minimum, maximum) = HistogramRange();
		var key = _preview?.Histograms.ContainsKey("Y") == true ? "Y" : _preview?.Histograms.ContainsKey("Luma") == true ? "亮度" : "灰度";
		// Heights use a log scale, ln(1 + count) / ln(1 + max count). An empty bin plots at y 138
		// and the tallest bin at 6, within a 132-unit band. The Math.Max keeps the divisor
		// positive when every bin is zero.
		var max = Math.Log(1 + Math.Max(1, bins.Max()));
		var points = new System.Windows.Media.PointCollection();
		for (var i = 0; i < bins.Length; i++)
		{
			var normalized = max <= 0 ? 0 : Math.Log(1 + bins[i]) / max;
			points.Add(new Point(i, 138 - normalized * 132));
		}
		points.Freeze();
		HistogramCurvePoints = points;
		HistogramRangeStart = Compact(minimum); HistogramRangeEnd = Compact(maximum);
		HistogramMode = $"{mode} · {key} · 对数纵轴 · 数值范围 {Compact(minimum)}–{Compact(maximum)}";
	}
	/// <summary>
	/// Value range of the bit depth: signed 16 bits give −32768 to 32767, unsigned 10 bits give 0
	/// to 1023. Formats ordered outside GrayU8 to GrayS32 use 0–255.
	/// </summary>
	private (long Minimum, long Maximum) HistogramRange()
	{
		var signed = PixelFormat is PixelFormatId.GrayS8 or PixelFormatId.GrayS16 or PixelFormatId.GrayS32;
		if (PixelFormat is < PixelFormatId.GrayU8 or > PixelFormatId.GrayS32) return (0, 255);
		var bits = EffectiveBitDepth;
		if (signed) return (-(1L << (bits - 1)), (1L << (bits - 1)) - 1);
		return (0, (1L << bits) - 1);
	}
	/// <summary>
	/// Shortens large magnitudes to two decimals: 1500 gives "1.5K", 65535 gives "65.54K", −32768
	/// gives "−32.77K".
	/// </summary>
	private static string Compact(long value) => Math.Abs((decimal)value) switch
	{
		>= 1_000_000_000 => $"{value / 1_000_000_000d:0.##}G",
		>= 1_000_000 => $"{value / 1_000_000d:0.##}M",
		>= 1_000 => $"{value / 1_000d:0.##}K",
		_ => value.ToString()
	};
	/// <summary>
	/// Re-adding an index moves it to the newest end. Eviction removes the oldest entries while
	/// there are more than the CacheFrames setting allows, or while the count times the newest
	/// frame's size exceeds 200 MiB. The newest frame is always kept. A 4K frame costs about 83 MB (two Bgra32 copies plus 16-bit
	/// raw), so only two fit.
	/// </summary>
	private void AddCache(long index, DisplayFrame frame)
	{
		_cache[index] = frame; _cacheOrder.Remove(index); _cacheOrder.AddLast(index);
		while (_cacheOrder.Count > 1 && (_cacheOrder.Count > _settings.Current.ViewerValue.CacheFrames || _cacheOrder.Count * (frame.Preview.Bgra32.Length * 2L + frame.Original.Length) > 200 * 1024 * 1024))
		{
			var oldest = _cacheOrder.First!.Value; _cacheOrder.RemoveFirst(); _cache.Remove(oldest);
		}
	}
	/// <summary>
	/// For non-Bayer 16- and 32-bit integer formats, the renderer's gray output is overwritten in
	/// place with a min–max stretch read from the raw samples.
	/// </summary>
	private PreviewFrame RenderViewerFrame(ReadOnlySpan<byte> frame, ImageSpec spec)
	{
		var rendered = _renderer.Render(frame, spec, ColorMatrix.Bt709, ColorRange.Full);
		if (spec.Bayer != BayerPattern.None || spec.PixelFormat is not (PixelFormatId.GrayU16 or PixelFormatId.GrayS16 or PixelFormatId.GrayU32 or PixelFormatId.GrayS32)) return rendered;
		var pixels = rendered.Bgra32; var plane = _calculator.Calculate(spec).Planes[0];
		var bytes = spec.StorageBitDepth / 8; var min = rendered.Statistics.Minimum;
		var scale = rendered.Statistics.Maximum - min; var p = 0;
		for (var y = 0; y < spec.Height; y++) for (var x = 0; x < spec.Width; x++)
		{
			// Samples are read through the plane offset and row stride, in the same row-major
			// order as the Bgra32 output. The checked cast throws if an offset exceeds int range.
			var offset = checked((int)(plane.OffsetBytes + y * (long)plane.RowStrideBytes + x * bytes));
			var value = PrismLoupe.Processing.Numeric.NumericPixelCodec.Decode(frame[offset..], spec);
			// With min 100 and max 1100, value 600 maps to 127.5, which rounds away from zero to
			// 128. A constant frame shows 0 as black and any other value as mid-gray.
			var g = scale > 0 ? (byte)Math.Clamp((int)Math.Round((value - min) * 255 / scale, MidpointRounding.AwayFromZero), 0, 255) : value == 0 ? (byte)0 : (byte)128;
			var i = p++ * 4; pixels[i] = g; pixels[i + 1] = g; pixels[i + 2] = g; pixels[i + 3] = 255;
		}
		return rendered;
	}
	private ImageSpec CreateSpec()
	{
		// 16-bit formats keep the chosen effective depth in 16-bit storage, 32-bit formats are
		// fixed at 32/32, and the rest are 8/8. Bayer is kept only for GrayU8 and GrayU16.
		var (bits, storage) = PixelFormat switch { PixelFormatId.GrayU16 or PixelFormatId.GrayS16 => (EffectiveBitDepth, 16), PixelFormatId.GrayU32 or PixelFormatId.GrayS32 => (32, 32), _ => (8, 8) };
		return new() { Width = Width, Height = Height, PixelFormat = PixelFormat, Bayer = PixelFormat is PixelFormatId.GrayU8 or PixelFormatId.GrayU16 ? Bayer : BayerPattern.None, EffectiveBitDepth = bits, StorageBitDepth = storage, ByteOrder = ByteOrder, BitAlignment = BitAlignment };
	}
	partial void OnChannelChanged(YuvView value)
	{
		// A forced refresh is needed because the frame index is unchanged.
		if (HasYuv && _displayedIndex >= 0) _ = LoadFrameAsync(CurrentFrameOneBased - 1, CancellationToken.None, refresh: true);
	}
	partial void OnFilePathChanged(string value)
	{
		var current = RawSpec;
		// If the file name suggests a different spec, it is applied to the fields and the hint
		// asks the user to check it.
		var guess = RawHints.FromName(PathInput.Clean(value), current);
		RawHint = guess == current ? "None 为普通灰度，Bayer 请选择左上角 2 × 2 排列。" : "已按文件名填写，请核对。";
		if (guess != current)
			ApplySpec(guess);
	}
	/// <summary>
	/// Each format change resets the bit depths to that format's storage width and clears Bayer for
	/// formats other than GrayU8 and GrayU16.
	/// </summary>
	partial void OnPixelFormatChanged(PixelFormatId value) { if (value is not (PixelFormatId.GrayU8 or PixelFormatId.GrayU16)) Bayer = BayerPattern.None; (EffectiveBitDepth, StorageBitDepth) = value switch { PixelFormatId.GrayU16 or PixelFormatId.GrayS16 => (16, 16), PixelFormatId.GrayU32 or PixelFormatId.GrayS32 => (32, 32), _ => (8, 8) }; }
	partial void OnCurrentFrameOneBasedChanged(long value) => OnPropertyChanged(nameof(Md5Description));
	partial void OnIsHistogramEnabledChanged(bool value)
	{
		OnPropertyChanged(nameof(HistogramToggleText));
		if (value && _preview is not null) ShowHistogram(Histogram(_preview), "当前帧 · 精确");
	}
	partial void OnIsDetailsVisibleChanged(bool value) => OnPropertyChanged(nameof(DetailsToggleText));
	partial void OnIsPlayingChanged(bool value)
	{
		OnPropertyChanged(nameof(PlayToggleText));
		if (value) _playTimer.Start(); else _playTimer.Stop();
	}
	partial void OnMd5ScopeChanged(string value) => OnPropertyChanged(nameof(Md5Description));

	/// <summary>
	/// One cache entry: the viewer render with its statistics and histograms, the frozen bitmap,
	/// and a private copy of the raw frame bytes.
	/// </summary>
	private sealed record DisplayFrame(PreviewFrame Preview, BitmapSource Bitmap, byte[] Original);
}
