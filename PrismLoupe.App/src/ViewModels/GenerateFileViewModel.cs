/*
 * View model for the generation screen. Bound properties hold the chosen mode, scene, size, pixel
 * layout, frame count and seed, and CreateRequest gathers them into one GenerationRequest that the
 * size estimate, the preview and the generation all use. A PropertyChanged handler set up in the
 * constructor raises notices for the derived size text and sequence hint. While preview is active,
 * that handler also restarts rendering after any change to an image-affecting input. Each preview
 * is delayed briefly, rendered off the UI thread and cancelled when a newer one starts, so only
 * the latest frame is shown. GenerateAsync runs the service inside the task runner and
 * MediaFile.WriteAsync, then reports progress and the final status.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrismLoupe.App.Services;
using PrismLoupe.Core.Generation;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;
using PrismLoupe.Core.Settings;

namespace PrismLoupe.App.ViewModels;

public sealed partial class GenerateFileViewModel : ObservableObject
{
    private readonly IFileGenerationService _service;
    private readonly IAppTaskRunner _tasks;
    private readonly ISettingsService _settings;
    /// <summary>
    /// OnModeChanged also resets PreviewNumber and Variation whenever this value changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsScene), nameof(IsRaw), nameof(IsRandom), nameof(HasSource))] private GenerationMode _mode = GenerationMode.RandomScene;
    [ObservableProperty] private SceneCategory _sceneCategory = SceneCategory.City;
    [ObservableProperty] private PixelFormatId _pixelFormat;
    [ObservableProperty] private ImageFitMode _fitMode;
    [ObservableProperty] private ByteOrder _byteOrder;
    [ObservableProperty] private BitAlignment _bitAlignment;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RawName))] private string _defaultImagePath;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private BitmapSource? _preview;
    [ObservableProperty] private bool _autoStretchRange = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PresetHeight))] private int _width = 3840;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PresetHeight))] private int _height = 2160;
    [ObservableProperty] private int _effectiveBitDepth = 8;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Is16Bit), nameof(HasByteOrder))] private int _storageBitDepth = 8;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MultiFrame), nameof(ShowStep), nameof(ShowNoiseSeed), nameof(CanVary), nameof(FrameDescription))] private long _frameCount = 1;
    [ObservableProperty] private long _previewNumber = 1;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowStep), nameof(ShowNoiseSeed))] private FrameVariation _variation = FrameVariation.LightNoise;
    [ObservableProperty] private int _pixelsPerFrame = 8;
    [ObservableProperty] private string _seedText = "12345";
    [ObservableProperty] private string _outputPath = string.Empty;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _previewMessage = "";
    /// <summary>
    /// Set only through SetPreviewActive; while false, input changes never start a preview render.
    /// </summary>
    private bool _previewActive;
    /// <summary>
    /// Used whenever SeedText does not parse as a ulong. OnSeedTextChanged redraws it only when the
    /// text turns blank, so clearing the box gives a fresh seed, while other unparsable text keeps
    /// the last one.
    /// </summary>
    private ulong _automaticSeed = unchecked((ulong)Random.Shared.NextInt64());
    /// <summary>
    /// Task of the most recent preview refresh, so a caller can await the frame that is current.
    /// </summary>
    internal Task PreviewReady { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Token source of the preview in flight; it is replaced on every refresh, and that preview
    /// clears it on exit only if it is still current.
    /// </summary>
    private CancellationTokenSource? _pendingPreview;

    public GenerateFileViewModel(IFileGenerationService service, IAppTaskRunner tasks, ISettingsService settings)
    {
        // DefaultImagePath is assigned before the handler below is attached, so this assignment
        // triggers no size-text update and no preview.
        _service = service; _tasks = tasks; _settings = settings; DefaultImagePath = OriginalRaw;
        var root = SceneRoot;
        var configured = PathInput.Clean(settings.Current.ResourcesValue.SceneDirectory);
        // A configured scene folder is used only if it exists relative to the application base
        // directory; otherwise the built-in assets/scenes root stays.
        if (configured.Length > 0 && Directory.Exists(Path.Combine(AppContext.BaseDirectory, configured))) root = Path.GetFullPath(configured, AppContext.BaseDirectory);
        // The Scene local function captures root, so this list must be built after root is
        // settled.
        Scenes = [Scene(SceneCategory.City, "城市"), Scene(SceneCategory.Galaxy, "星系"), Scene(SceneCategory.Objects, "静物"), Scene(SceneCategory.Crowd, "集市"), Scene(SceneCategory.Pedestrians, "行人 · 3s")];
        PropertyChanged += (_, e) =>
        {
            // FrameSizeText and SequenceHint are computed on read, so each needs a manual notice
            // when one of its inputs changes.
            if (e.PropertyName is nameof(Width) or nameof(Height) or nameof(PixelFormat) or nameof(FrameCount) or nameof(EffectiveBitDepth)
                    or nameof(Variation) or nameof(PixelsPerFrame) or nameof(Mode))
                OnPropertyChanged(nameof(FrameSizeText));
            if (e.PropertyName is nameof(FrameCount) or nameof(Variation) or nameof(Mode) or nameof(SceneCategory) or nameof(OutputPath))
                OnPropertyChanged(nameof(SequenceHint));
            if (_previewActive && e.PropertyName is nameof(Mode) or nameof(SceneCategory) or nameof(PreviewNumber) or
                nameof(PixelFormat) or nameof(FitMode) or nameof(AutoStretchRange) or nameof(DefaultImagePath) or
                nameof(Width) or nameof(Height) or nameof(SeedText) or nameof(EffectiveBitDepth) or nameof(Variation) or
                nameof(PixelsPerFrame) or nameof(FrameCount)) RefreshPreview();
        };

        // Each category falls back to the built-in root when its folder under the chosen root
        // lacks scene.jpg. Pedestrians always uses the built-in root.
        SceneChoice Scene(SceneCategory category, string title)
        {
            var folder = Path.Combine(root, category.ToString().ToLowerInvariant());
            var available = category != SceneCategory.Pedestrians && File.Exists(Path.Combine(folder, "scene.jpg"));
            return new SceneChoice(category, title, available ? root : SceneRoot);
        }
    }

    public IReadOnlyList<GenerationMode> Modes { get; } = [GenerationMode.RandomScene, GenerationMode.DefaultImage, GenerationMode.UniformRandom];
    public IReadOnlyList<PixelFormatId> Formats { get; } = Enum.GetValues<PixelFormatId>();
    public IReadOnlyList<ImageFitMode> FitModes { get; } = Enum.GetValues<ImageFitMode>();
    public IReadOnlyList<ByteOrder> ByteOrders { get; } = Enum.GetValues<ByteOrder>();
    public IReadOnlyList<BitAlignment> BitAlignments { get; } = Enum.GetValues<BitAlignment>();
    private static readonly string SceneRoot = Path.Combine(AppContext.BaseDirectory, "assets", "scenes");
    public IReadOnlyList<SceneChoice> Scenes { get; }
    private static readonly string OriginalRaw = Path.Combine(AppContext.BaseDirectory, "assets", "default", "default_3840x2160_u8c1.raw");
    public bool IsScene => Mode == GenerationMode.RandomScene;
    public bool IsRaw => Mode == GenerationMode.DefaultImage;
    public bool IsRandom => Mode == GenerationMode.UniformRandom;
    public bool HasSource => !IsRandom;
    public bool Is16Bit => StorageBitDepth == 16;
    public bool HasByteOrder => StorageBitDepth > 8;
    /// <summary>
    /// Nonzero only for the three landscape presets. For example, 1920×1080 gives 1080, but after
    /// SwapSize (1080×1920) it gives 0.
    /// </summary>
    public int PresetHeight => (Width, Height) is (1280, 720) or (1920, 1080) or (3840, 2160) ? Height : 0;
    public bool MultiFrame => FrameCount > 1;
    public bool IsClip => IsScene && SceneCategory == SceneCategory.Pedestrians;
    /// <summary>
    /// Per-frame variation applies only to multi-frame output from a source image, and never to the
    /// pedestrian clip.
    /// </summary>
    public bool CanVary => MultiFrame && HasSource && !IsClip;
    public string FrameDescription => IsClip ? "实拍行人" : MultiFrame ? "逐帧随机" : "单帧";
    public bool ShowStep => CanVary && Variation == FrameVariation.ScrollRight;
    public bool ShowNoiseSeed => CanVary && Variation == FrameVariation.LightNoise;
    /// <summary>
    /// The first matching branch wins. A clip written as raw or video shows its length at 25 fps;
    /// for example, 75 frames reads as 3 seconds.
    /// </summary>
    public string SequenceHint => FrameCount < 1 ? "请填写至少 1 帧。" :
        IsClip && !MultiFrame ? "当前仅输出首帧。选 3 秒可生成完整片段。" :
        !MultiFrame ? "设为 2 帧或更多，可逐帧预览。" :
        IsClip && (!MediaFile.IsEncoded(PathInput.Clean(OutputPath)) || MediaFile.IsVideo(PathInput.Clean(OutputPath)))
            ? $"{FrameCount / 25.0:0.##} 秒 · 25 fps · 每 75 帧循环" :
        MediaFile.IsVideo(PathInput.Clean(OutputPath)) ? $"25 fps   ·   {FrameCount / 25.0:0.##} 秒" :
        MediaFile.IsEncoded(PathInput.Clean(OutputPath)) ? "静态图只支持单帧，请改用 RAW 或 H.264 / H.265。" :
        IsRandom ? "每帧使用新的随机样本。" :
        Variation switch { FrameVariation.Repeat => "所有帧与首帧完全相同。", FrameVariation.ScrollRight => "整幅画面右移，越过右边缘的部分从左侧进入。", _ => "首帧保留原画面，后续帧叠加轻微亮度变化和噪声。" };
    public string FrameSizeText
    {
        get
        {
            // The byte estimate is scaled to the largest fitting binary unit; for example,
            // 8,294,400 bytes shows as 7.91 MiB. Inputs the service rejects, such as a bad size or
            // an overflowing product, show a dash instead of throwing from the getter.
            try { var value = _service.EstimateOutputBytes(CreateRequest()); return value >= 1_048_576 ? value >= 1_073_741_824 ? $"{value / 1_073_741_824.0:0.##} GiB" : $"{value / 1_048_576.0:0.##} MiB" : value >= 1_024 ? $"{value / 1_024.0:0.##} KiB" : $"{value} B"; }
            catch (Exception ex) when (ex is ArgumentException or OverflowException) { return "—"; }
        }
    }

    [RelayCommand] private void ChangeCount(string? direction)
    {
        // 25 and 75 frames are one and three seconds at the 25 fps used in SequenceHint.
        if (direction == "one") FrameCount = 25;
        if (direction == "three") FrameCount = 75;
        if (direction == "more" && FrameCount < long.MaxValue) FrameCount++;
        if (direction == "less" && FrameCount > 1) FrameCount--;
    }

    [RelayCommand] private void StepPreview(string? step)
    {
        // Moves stay within 1..FrameCount, the same range OnFrameCountChanged enforces.
        if (step == "next" && PreviewNumber < FrameCount) PreviewNumber++;
        if (step == "previous" && PreviewNumber > 1) PreviewNumber--;
    }

    /// <summary>
    /// Width is set before Height, so each setter raises its own notices. While preview is active,
    /// the second refresh cancels the first.
    /// </summary>
    [RelayCommand] private void SwapSize() { (Width, Height) = (Height, Width); }

    public string RawName => Path.GetFileName(PathInput.Clean(DefaultImagePath));

    /// <summary>
    /// Turning preview off cancels any render in flight and clears the shown image.
    /// </summary>
    internal void SetPreviewActive(bool active)
    {
        _previewActive = active;
        _pendingPreview?.Cancel();
        if (active) RefreshPreview();
        else Preview = null;
    }

    /// <summary>
    /// The previous render is cancelled before the new one starts, so an older result can never
    /// overwrite a newer one.
    /// </summary>
    private void RefreshPreview()
    {
        _pendingPreview?.Cancel();
        var pending = new CancellationTokenSource();
        _pendingPreview = pending;
        PreviewReady = UpdatePreviewAsync(pending);
    }

    private async Task UpdatePreviewAsync(CancellationTokenSource pending)
    {
        var token = pending.Token;
        try
        {
            PreviewMessage = "";
            // Rapid edits cancel each other during this delay, so only the last edit in a burst
            // reaches the renderer.
            await Task.Delay(60, token);
            // The request and frame index are read here on the UI thread before the work moves to
            // the thread pool.
            var request = CreateRequest();
            var frameIndex = PreviewNumber - 1;
            var image = await Task.Run(async () =>
            {
                var frame = await _service.PreviewAsync(request, token, frameIndex);
                // Stride is width × 4 bytes for Bgra32. Freezing lets the bitmap, built on a pool
                // thread, be shown by the UI thread.
                var bitmap = BitmapSource.Create(frame.Width, frame.Height, 96, 96,
                    PixelFormats.Bgra32, null, frame.Bgra32, frame.Width * 4);
                bitmap.Freeze();
                return bitmap;
            }, token);
            // Cancellation can arrive after rendering finishes, so the token is checked again
            // before the image is published.
            if (!token.IsCancellationRequested) Preview = image;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Errors from a superseded preview are dropped; only the current one clears the image
            // and shows the message.
            if (token.IsCancellationRequested) return;
            Preview = null; PreviewMessage = ex.Message;
        }
        finally
        {
            // The field is cleared only if no newer preview has replaced it, while this preview's
            // own source is always disposed.
            if (ReferenceEquals(_pendingPreview, pending)) _pendingPreview = null;
            pending.Dispose();
        }
    }

    [RelayCommand] private void SetSize(string? height)
    {
        // The argument is a height, and the width follows at 16:9: "1080" gives 1920×1080, and
        // "720" gives 1280×720.
        Height = int.Parse(height!); Width = Height * 16 / 9;
    }
    [RelayCommand] private void RestoreRaw() { DefaultImagePath = OriginalRaw; }

    partial void OnModeChanged(GenerationMode value)
    {
        PreviewNumber = 1;
        // Scene mode defaults to LightNoise variation and the other modes to Repeat.
        Variation = value == GenerationMode.RandomScene ? FrameVariation.LightNoise : FrameVariation.Repeat;
        // IsClip and the flags built on it depend on Mode and SceneCategory, so they are notified
        // here.
        RefreshSequenceOptions();
        // The progress and status of a running job are left untouched.
        if (!IsBusy) { ProgressPercent = 0; Status = ""; }
    }

    partial void OnSceneCategoryChanged(SceneCategory value)
    {
        PreviewNumber = 1;
        RefreshSequenceOptions();
    }

    private void RefreshSequenceOptions()
    {
        OnPropertyChanged(nameof(IsClip));
        OnPropertyChanged(nameof(CanVary));
        OnPropertyChanged(nameof(FrameDescription));
        OnPropertyChanged(nameof(ShowStep));
        OnPropertyChanged(nameof(ShowNoiseSeed));
    }

    /// <summary>
    /// Each 16- or 32-bit gray format forces both bit depths to 16 or 32, and every other format
    /// resets them to 8. For example, GrayU16 gives (16, 16), which makes Is16Bit and HasByteOrder true.
    /// </summary>
    partial void OnPixelFormatChanged(PixelFormatId value) => (EffectiveBitDepth, StorageBitDepth) = value switch
    {
        PixelFormatId.GrayU16 or PixelFormatId.GrayS16 => (16, 16),
        PixelFormatId.GrayU32 or PixelFormatId.GrayS32 => (32, 32),
        _ => (8, 8)
    };

    /// <summary>
    /// This keeps the previewed frame inside the new count. For example, previewing frame 50 and
    /// dropping to 25 frames moves the preview to frame 25, and a count of 0 gives 1.
    /// </summary>
    partial void OnFrameCountChanged(long value) => PreviewNumber = Math.Clamp(PreviewNumber, 1, Math.Max(1, value));

    partial void OnSeedTextChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) _automaticSeed = unchecked((ulong)Random.Shared.NextInt64());
    }

    partial void OnOutputPathChanged(string value)
    {
        ProgressPercent = 0;
        // The status of a running job is kept; only progress resets.
        if (!IsBusy) Status = "";
    }

    partial void OnDefaultImagePathChanged(string value) => ProgressPercent = 0;

    private ImageSpec CreateSpec() => new()
    {
        Width = Width, Height = Height, PixelFormat = PixelFormat, EffectiveBitDepth = EffectiveBitDepth,
        StorageBitDepth = StorageBitDepth, ByteOrder = ByteOrder, BitAlignment = BitAlignment
    };
    private GenerationRequest CreateRequest()
    {
        // The typed seed wins when it parses; otherwise the automatic seed is used.
        var seed = ulong.TryParse(SeedText, out var value) ? value : _automaticSeed;
        return new GenerationRequest
        {
            Mode = Mode, OutputSpec = CreateSpec(), FrameCount = FrameCount, Variation = Variation, PixelsPerFrame = PixelsPerFrame,
            Seed = seed, FitMode = FitMode, AutoStretchRange = AutoStretchRange, DefaultImagePath = PathInput.Clean(DefaultImagePath),
            SceneRootPath = Scenes.First(s => s.Category == SceneCategory).Root, SceneCategory = SceneCategory
        };
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task GenerateAsync(CancellationToken cancellationToken)
    {
        // The cleaned paths are written back so the fields show what is used. This assignment also
        // resets progress through OnOutputPathChanged.
        OutputPath = PathInput.Clean(OutputPath);
        DefaultImagePath = PathInput.Clean(DefaultImagePath);
        if (string.IsNullOrWhiteSpace(OutputPath)) { Status = "请选择输出路径。"; return; }
        try
        {
            IsBusy = true; Status = "正在生成…"; ProgressPercent = 0;
            var request = CreateRequest(); var spec = request.OutputSpec;
            // Progress created on the UI thread posts its callbacks there, turning a fraction from
            // 0 to 1 into a percentage.
            var progress = new Progress<OperationProgress>(value => ProgressPercent = value.Fraction * 100);
            var destination = OutputPath;
            // The overwrite setting is read once, when the job starts.
            var policy = _settings.Current.ProcessingValue.OverwriteExisting ? OverwritePolicy.Overwrite : OverwritePolicy.AutoRename;
            var result = await _tasks.RunAsync("生成文件", destination, async (p, ct) =>
            {
                GenerationResult? generated = null;
                // WriteAsync receives a callback that generates raw data at the path it is given,
                // and WriteAsync returns the final path. The generated result is captured from
                // inside that callback.
                var final = await MediaFile.WriteAsync(destination, spec, request.FrameCount, policy, async raw =>
                {
                    generated = await _service.GenerateAsync(request, raw, policy, p, ct);
                    return generated.OutputPath;
                }, ct);
                // The length is read from the final file, which may differ from the raw path the
                // service wrote.
                return generated! with { OutputPath = final, LengthBytes = new FileInfo(final).Length };
            }, progress, cancellationToken);
            // The message reports the seed actually used, so an automatic seed can be typed back
            // in to repeat the output.
            Status = $"生成完成：{result.LengthBytes:N0} 字节，Seed={result.Seed} → {result.OutputPath}";
        }
        catch (OperationCanceledException) { Status = "任务已取消，未保留不完整输出。"; }
        catch (Exception ex) { Status = "生成失败：" + ex.Message; }
        finally { IsBusy = false; }
    }
}
