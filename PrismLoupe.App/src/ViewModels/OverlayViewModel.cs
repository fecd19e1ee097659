/*
 * Opens two files, renders the current frame of each into BGRA preview pixels, and composites them
 * into a difference, alpha blend or side view published as Bitmap. Path edits run InputChanged,
 * which resets state and picks raw settings from file-name hints. Loading and frame stepping both
 * go through ReadPairAsync, which a one-slot semaphore serializes. Any change to the composite
 * calls RefreshLayer, whose single render loop repeats until no newer request is pending.
 * SaveAsync waits for that loop, then writes the layer to a temporary file and moves it into
 * place.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrismLoupe.App.Services;
using PrismLoupe.Core.Analysis;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.IO;
using PrismLoupe.Core.Settings;
using PrismLoupe.Processing.Analysis;
using System.Windows.Media.Imaging;

namespace PrismLoupe.App.ViewModels;

public sealed partial class OverlayViewModel : ObservableObject, IDisposable
{
    private readonly IFrameLayoutCalculator _calculator;
    private readonly IFrameReader _reader;
    private readonly IPreviewRenderer _renderer;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Opened media files for A and B; ClearImages disposes them, and a load reopens them when
    /// either is null.
    /// </summary>
    private MediaFile? _left, _right;
    /// <summary>
    /// Rendered previews of the current frame; _layer is the composite behind Bitmap, and SaveAsync
    /// writes it.
    /// </summary>
    private PreviewFrame? _first, _second, _layer;
    private BitmapSource? _secondBitmap;
    /// <summary>
    /// _settingPair mutes InputChanged while SetPaths assigns both paths, so callers run it
    /// themselves once the pair is complete.
    /// </summary>
    private bool _settingPair, _disposed;
    /// <summary>
    /// Lets only one ReadPairAsync read, open or dispose _left and _right at a time.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);
    /// <summary>
    /// _render is the current render loop; _dirty asks it for another pass.
    /// </summary>
    private Task _render = Task.CompletedTask;
    private bool _dirty;
    public IReadOnlyList<int> Gains { get; } = [1, 2, 4, 8, 16, 32, 64];
    public OverlayRawSettings RawA { get; } = new();
    public OverlayRawSettings RawB { get; } = new();
    [ObservableProperty] private bool _separateRaw;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(FirstName))] private string _firstPath = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(SecondName))] private string _secondPath = "";
    public string FirstName => Path.GetFileName(PathInput.Clean(FirstPath));
    public string SecondName => Path.GetFileName(PathInput.Clean(SecondPath));
    [ObservableProperty] private string _outputPath = "";
    [ObservableProperty] private bool _optionsOpen;
    [ObservableProperty] private long _frameOneBased = 1;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(MultiFrame))] private long _frameCount = 1;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowDivider))] private OverlayMode _mode = OverlayMode.Difference;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowDivider))] private bool _partialBlend;
    [ObservableProperty] private int _gain = 1;
    [ObservableProperty] private double _alpha = .5, _divider = .5;
    [ObservableProperty] private bool _vertical = true;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so Swipe always shows the divider and AlphaBlend shows it
    /// only when PartialBlend is set.
    /// </summary>
    public bool ShowDivider => Mode == OverlayMode.Swipe || Mode == OverlayMode.AlphaBlend && PartialBlend;
    [ObservableProperty] private BitmapSource? _firstBitmap;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasImage))] private BitmapSource? _bitmap;
    public bool HasImage => Bitmap is not null;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;
    public bool MultiFrame => FrameCount > 1;
    public OverlayViewModel(IFrameLayoutCalculator calculator, IFrameReader reader,
        IPreviewRenderer renderer, ISettingsService settings)
    { _calculator = calculator; _reader = reader; _renderer = renderer; _settings = settings; }

    /// <summary>
    /// B starts from A's current settings when separation is switched on.
    /// </summary>
    partial void OnSeparateRawChanged(bool value) { if (value) RawB.Apply(RawA.Spec); }
    private void InputChanged(bool first)
    {
        if (_settingPair) return;
        // A new path makes running loads and frame steps obsolete, so they are cancelled before
        // the previews are cleared.
        LoadCommand.Cancel(); ChangeFrameCommand.Cancel();
        ClearImages(); FrameOneBased = FrameCount = 1; Status = "";
        var path = PathInput.Clean(first ? FirstPath : SecondPath);
        // Missing files and files for which MediaFile.IsEncoded is true get no raw hint.
        if (!File.Exists(path) || MediaFile.IsEncoded(path)) return;
        var settings = first || !SeparateRaw ? RawA : RawB;
        var hint = RawHints.FromName(path, settings.Spec);
        // With shared settings, a hint that differs from the current spec is checked against the
        // other file's hint, which is seeded with this one.
        if (!SeparateRaw && hint != settings.Spec) {
            var other = PathInput.Clean(first ? SecondPath : FirstPath);
            if (File.Exists(other) && !MediaFile.IsEncoded(other)) {
                var otherHint = RawHints.FromName(other, hint);
                // Different hints need two settings sets: SeparateRaw turns on (copying RawA into
                // RawB), the other side takes its hint, and the closing line picks the side again,
                // so this file's hint lands on RawB when it is the second file.
                if (otherHint != hint) { SeparateRaw = true; (first ? RawB : RawA).Apply(otherHint); }
            }
        }
        (first || !SeparateRaw ? RawA : RawB).Apply(hint);
    }
    partial void OnFirstPathChanged(string value)
    {
        InputChanged(true);
    }
    partial void OnSecondPathChanged(string value) => InputChanged(false);

    internal async Task SetFilesAsync(string[] files, string? target = null)
    {
        // With two or more files only the first two are used; a single file goes to A when the
        // target is "A" or A is empty, otherwise to B.
        if (files.Length == 0) return;
        if (files.Length >= 2) {
            SetPaths(PathInput.Clean(files[0]), PathInput.Clean(files[1]));
            // Both hints are computed after both paths are set, so each can be compared with its
            // partner.
            InputChanged(true);
            InputChanged(false);
        }
        else if (target == "A" || (target is null && string.IsNullOrWhiteSpace(FirstPath)))
            FirstPath = PathInput.Clean(files[0]);
        else SecondPath = PathInput.Clean(files[0]);
        if (FirstPath.Length>0 && SecondPath.Length>0)
            await LoadCommand.ExecuteAsync(null);
    }
    private void SetPaths(string first, string second)
    {
        _settingPair = true;
        try { (FirstPath, SecondPath) = (first, second); }
        finally { _settingPair = false; }
    }

    [RelayCommand]
    private void Swap()
    {
        // Swapping during a read would mix previews from the old and new order.
        if (Busy) return;
        SetPaths(SecondPath, FirstPath);
        // A shared spec already covers both files, so only separate specs are exchanged.
        if (SeparateRaw) { var spec = RawA.Spec; RawA.Apply(RawB.Spec); RawB.Apply(spec); }
        (_first, _second) = (_second, _first);
        (_left, _right) = (_right, _left);
        (FirstBitmap, _secondBitmap) = (_secondBitmap, FirstBitmap);
        // Previews and open files are swapped rather than reread; only the composite is
        // recomputed.
        RefreshLayer();
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task LoadAsync(CancellationToken token) => ReadPairAsync(true, token);

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ChangeFrameAsync(string step, CancellationToken token)
    {
        // The step is a signed string such as "-1" or "+1". From frame 1 with "-1", the clamp
        // keeps 1 and the same frame is read again.
        FrameOneBased = Math.Clamp(FrameOneBased + int.Parse(step), 1, FrameCount);
        return ReadPairAsync(false, token);
    }

    private async Task ReadPairAsync(bool reload, CancellationToken token)
    {
        // A reload disposes the open files, so queued frame steps that would read them are
        // cancelled.
        if (reload) ChangeFrameCommand.Cancel();
        try { await _loadGate.WaitAsync(token); }
        catch (OperationCanceledException) { return; }
        try {
            // Dispose may have run while this call waited at the gate.
            if (_disposed) return;
            Busy = true; Status = "正在读取…";
            // Files are reopened on request or after an error cleared them.
            if (reload || _left is null || _right is null) {
                ClearImages();
                var pathA = PathInput.Clean(FirstPath);
                var pathB = PathInput.Clean(SecondPath);
                if (!File.Exists(pathA) || !File.Exists(pathB)) throw new InvalidDataException("请选择两张图像。");
                var optionsA = RawA.Spec;
                var optionsB = SeparateRaw ? RawB.Spec : optionsA;
                _left = await MediaFile.OpenAsync(pathA, optionsA, _calculator, token);
                token.ThrowIfCancellationRequested();
                _right = await MediaFile.OpenAsync(pathB, optionsB, _calculator, token);
                token.ThrowIfCancellationRequested();
                var a = _left.Source.ImageSpec; var b = _right.Source.ImageSpec;
                if (a.Width != b.Width || a.Height != b.Height)
                    throw new InvalidDataException($"尺寸不一致，A {a.Width}×{a.Height}，B {b.Width}×{b.Height}。请先缩放到相同尺寸。");
                var countA = _left.Source.CompleteFrameCount;
                var countB = _right.Source.CompleteFrameCount;
                // When either file has one frame, the other's count is used, so a still image is
                // compared with every video frame: counts 1 and 300 give 300, while 120 and 300
                // give 120.
                FrameCount = Math.Min(countA, countB) == 1 ? Math.Max(countA, countB) : Math.Min(countA, countB);
            }
            // A reload can shrink FrameCount, so the index is clamped again.
            FrameOneBased = Math.Clamp(FrameOneBased, 1, FrameCount);
            var index = FrameOneBased - 1;
            var left = ReadAsync(_left.Source, index, token);
            var right = ReadAsync(_right.Source, index, token);
            await Task.WhenAll(left, right);
            // A cancelled read must not replace previews from a newer request.
            token.ThrowIfCancellationRequested();
            (_first, FirstBitmap) = await left; (_second, _secondBitmap) = await right;
            OptionsOpen = false; Status = ""; RefreshLayer();
            // Awaiting the render keeps Busy set until the composite exists. A cancelled frame
            // step keeps the previous images, but a cancelled reload clears them. Other errors
            // clear them, show the message and reopen the options.
            await _render;
        } catch (Exception) when (token.IsCancellationRequested) { if (reload) ClearImages(); }
        catch (Exception ex) { ClearImages(); Status = ex.Message; OptionsOpen = true; }
        finally { Busy = false; _loadGate.Release(); }
    }
    private async Task<(PreviewFrame Frame, BitmapSource Image)> ReadAsync(FileSource source, long index, CancellationToken token)
    {
        // A single-frame source is read at index 0 for any requested index.
        using var data = await _reader.ReadFrameAsync(source, source.CompleteFrameCount == 1 ? 0 : index, null, token);
        return await Task.Run(() => {
            var frame = _renderer.Render(data.Memory.Span, source.ImageSpec, ColorMatrix.Bt709, ColorRange.Full);
            return (frame, Image(frame));
        }, token);
    }
    private static BitmapSource Image(PreviewFrame frame)
    {
        // The stride is four bytes per pixel, so width 1920 gives 7680 bytes per row.
        var image = BitmapSource.Create(frame.Width, frame.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, frame.Bgra32, frame.Width*4);
        // A frozen bitmap can be created on a pool thread and shown on the UI thread.
        image.Freeze();
        return image;
    }
    partial void OnModeChanged(OverlayMode value) => RefreshLayer();
    /// <summary>
    /// Gain affects only Difference and Alpha only AlphaBlend, so other modes skip the render.
    /// </summary>
    partial void OnGainChanged(int value) { if (Mode == OverlayMode.Difference) RefreshLayer(); }
    partial void OnAlphaChanged(double value) { if (Mode == OverlayMode.AlphaBlend) RefreshLayer(); }
    private void RefreshLayer()
    {
        // A request made while a loop is running only sets _dirty, and that loop runs another
        // pass.
        if (_first is null || _second is null) return;
        _dirty = true;
        if (_render.IsCompleted) _render = RenderLatestAsync();
    }
    private async Task RenderLatestAsync()
    {
        try {
            while (_dirty) {
                var first = _first; var second = _second;
                if (first is null || second is null) break;
                // _dirty is cleared before the work, so a change made during Task.Run causes one
                // more pass.
                _dirty = false;
                // Swipe mode needs no compositing and shows B's preview directly.
                if (Mode == OverlayMode.Swipe) { _layer = second; Bitmap = _secondBitmap; }
                else {
                    // Settings are read on the calling thread before the pool thread uses them.
                    var mode = Mode; var alpha = Alpha; var gain = Gain;
                    var result = await Task.Run(() => {
                        var pixels = mode == OverlayMode.Difference
                            ? PreviewCompositor.Difference(first, second, gain)
                            : PreviewCompositor.AlphaBlend(first, second, alpha);
                        var frame = first with { Bgra32 = pixels };
                        return (frame, Image(frame));
                    });
                    // A result is dropped if a newer request arrived or the previews were replaced
                    // during the render, for example by a swap or a clear.
                    if (!_dirty && ReferenceEquals(first, _first) && ReferenceEquals(second, _second))
                        (_layer, Bitmap) = result;
                }
            }
        } catch (Exception ex) { _layer = null; Bitmap = null; Status = ex.Message; }
    }
    internal string ReadPixel(int x, int y)
    {
        // The uint cast also rejects negative coordinates, since -1 becomes a very large value.
        if (_first is null || _second is null || (uint)x >= _first.Width || (uint)y >= _first.Height) return "";
        // Pixels are row-major, four bytes each: width 100, x 3, y 2 gives (200 + 3) × 4 = 812.
        int i = (y * _first.Width + x) * 4;
        var a = _first.Bgra32; var b = _second.Bgra32;
        // Bytes are stored B, G, R, A, so R is at i + 2 and B at i.
        string Rgb(byte[] p) => $"{p[i + 2]}, {p[i + 1]}, {p[i]}";
        int Delta(int c) => Math.Abs(a[i + c] - b[i + c]);
        return $"({x}, {y})    A  {Rgb(a)}    B  {Rgb(b)}    Δ  {Delta(2)}, {Delta(1)}, {Delta(0)}";
    }
    [RelayCommand]
    private async Task SaveAsync(CancellationToken token)
    {
        // Waiting for the render makes _layer match the current mode and settings.
        await _render;
        if (Busy || _first is not { } first || _layer is not { } layer || Bitmap is null) return;
        string? temp = null;
        try {
            var path = Path.GetFullPath(PathInput.Clean(OutputPath));
            // Paths are compared in full form and case-insensitively, so the output cannot
            // overwrite either input.
            if (new[] { FirstPath, SecondPath }.Any(p => string.Equals(Path.GetFullPath(PathInput.Clean(p)), path, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("请另选文件名，保留原图。");
            var overwrite = _settings.Current.ProcessingValue.OverwriteExisting;
            var final = ResolveOutputPath(path, overwrite);
            var folder = Path.GetDirectoryName(final)!; Directory.CreateDirectory(folder);
            // The hidden temp file sits in the target folder, so File.Move is a rename there; the
            // finally block deletes it after any failure.
            temp = Path.Combine(folder, $".{Guid.NewGuid():N}.tmp");
            var split = ShowDivider; var vertical = Vertical; var divider = Divider;
            await Task.Run(() => {
                // When the divider is shown, the saved image is a swipe of A against the layer at
                // the divider position; otherwise it is the layer as shown.
                var pixels = split ? first with { Bgra32 = PreviewCompositor.Swipe(first, layer, divider, vertical) } : layer;
                var ext = Path.GetExtension(final).ToLowerInvariant();
                BitmapEncoder? encoder = ext switch {
                    ".png" => new PngBitmapEncoder(),
                    ".bmp" => new BmpBitmapEncoder(),
                    ".tif" or ".tiff" => new TiffBitmapEncoder(),
                    ".jpg" or ".jpeg" or ".pg" => new JpegBitmapEncoder(),
                    _ => null
                };
                // An unknown extension gets the raw BGRA bytes with no header.
                if (encoder is null) File.WriteAllBytes(temp!, pixels.Bgra32);
                else {
                    using var stream = File.Create(temp!);
                    encoder.Frames.Add(BitmapFrame.Create(Image(pixels)));
                    encoder.Save(stream);
                }
            }, token);
            token.ThrowIfCancellationRequested();
            // Without overwrite, a file created at the target since ResolveOutputPath makes Move
            // throw, and the catch reports the failure.
            File.Move(temp, final, overwrite);
            Status = "已保存  " + final;
        } catch (Exception ex) { Status = "保存失败  " + ex.Message; }
        finally { if (temp is not null && File.Exists(temp)) File.Delete(temp); }
    }
    private void ClearImages()
    { _layer = _first = _second = null; FirstBitmap = _secondBitmap = Bitmap = null; _left?.Dispose(); _right?.Dispose(); _left = _right = null; }
    /// <summary>
    /// _disposed stops a ReadPairAsync that is still waiting at the gate.
    /// </summary>
    public void Dispose() { _disposed = true; LoadCommand.Cancel(); ChangeFrameCommand.Cancel(); ClearImages(); }

    /// <summary>
    /// Without overwrite, an existing "out.png" yields "out (1).png", then "out (2).png", trying
    /// numbers until a free name is found.
    /// </summary>
    private static string ResolveOutputPath(string path, bool overwrite)
    {
        if (overwrite || !File.Exists(path)) return path;
        var directory = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (int i = 1; ; i++) {
            var candidate = Path.Combine(directory, $"{name} ({i}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }
    }
}
