/*
 * Runs one of several raw-frame tools, chosen by the mode given to the constructor; the mode
 * narrows the selectable formats and decides which operation RunAsync starts. Editing the input
 * path reads hints from the file name or image header, which fill in size and format and can
 * propose an output path. Width, height, target size, scale preset and aspect lock update one
 * another through change handlers, with a flag that stops them from re-entering. RunAsync checks
 * the paths and the frame range, opens the input through MediaFile, builds the input and
 * destination specs, and runs the job through the task runner while progress flows into
 * ProgressPercent.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrismLoupe.App.Services;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;
using PrismLoupe.Core.Settings;

namespace PrismLoupe.App.ViewModels;

/// <summary>Shared ViewModel for the conversion, channel and frame processing tools.</summary>
public sealed partial class ProcessingToolViewModel : ObservableObject
{
    private readonly IFileTransformService _service;
    private readonly IFrameLayoutCalculator _calculator;
    private readonly IAppTaskRunner _tasks;
    private readonly ISettingsService _settings;
    [ObservableProperty] private bool _splitFrames;
    [ObservableProperty] private bool _splitChannels;
    /// <summary>
    /// The output path last proposed in split mode, so a new input replaces it only while the user
    /// has not typed a path of their own.
    /// </summary>
    private string? _splitSuggestion;

    /// <summary>The pixel formats shown by the currently constrained tool.</summary>
    public IReadOnlyList<PixelFormatId> Formats { get; } = Enum.GetValues<PixelFormatId>();
    public IReadOnlyList<FrameRepeatMode> RepeatModes { get; } = Enum.GetValues<FrameRepeatMode>();
    public IReadOnlyList<ByteOrder> ByteOrders { get; } = Enum.GetValues<ByteOrder>();
    public IReadOnlyList<BitAlignment> BitAlignments { get; } = Enum.GetValues<BitAlignment>();
    [ObservableProperty] private string _inputPath = string.Empty;
    /// <summary>
    /// CanConvertNumeric depends on the output extension, so it is re-raised when the path changes.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanConvertNumeric))]
    private string _outputPath = string.Empty;
    [ObservableProperty] private int _width = 1920;
    [ObservableProperty] private int _height = 1080;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanSplitChannels), nameof(CanConvertNumeric))]
    private PixelFormatId _inputFormat;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanConvertNumeric))]
    private PixelFormatId _outputFormat;
    [ObservableProperty] private int _effectiveBitDepth = 8;
    [ObservableProperty] private int _outputEffectiveBitDepth = 8;
    [ObservableProperty] private int _storageBitDepth = 8;
    [ObservableProperty] private ByteOrder _inputByteOrder;
    [ObservableProperty] private ByteOrder _outputByteOrder;
    [ObservableProperty] private BitAlignment _inputBitAlignment;
    [ObservableProperty] private BitAlignment _outputBitAlignment;
    [ObservableProperty] private bool _autoStretchC1ToColor = true;
    [ObservableProperty] private bool _stretchColor;
    /// <summary>
    /// FirstFrame is 1-based; a LastFrame of zero or less means up to the last complete frame in
    /// the file.
    /// </summary>
    [ObservableProperty] private long _firstFrame = 1;
    [ObservableProperty] private long _lastFrame;
    [ObservableProperty] private NumericConversionMode _numericMode = NumericConversionMode.PreserveNumericValue;
    [ObservableProperty] private OverflowPolicy _overflowPolicy;
    [ObservableProperty] private int _shiftCount = 1;
    [ObservableProperty] private bool _shiftLeft = true;
    [ObservableProperty] private int _repeatCount = 2;
    [ObservableProperty] private FrameRepeatMode _repeatMode = FrameRepeatMode.Sequence;
    /// <summary>
    /// Both fill values start at 128, the middle of the 8-bit range.
    /// </summary>
    [ObservableProperty] private byte _uValue = 0x80;
    [ObservableProperty] private byte _vValue = 0x80;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanConvertNumeric))]
    private BayerPattern _bayer;
    [ObservableProperty] private string _status = "请配置输入、规格、帧范围和输出路径。";
    public IReadOnlyList<BayerPattern> BayerPatterns { get; } = Enum.GetValues<BayerPattern>();
    [ObservableProperty] private int _targetWidth = 960;
    [ObservableProperty] private int _targetHeight = 540;
    [ObservableProperty] private bool _lockAspect = true;
    [ObservableProperty] private ResizeFilter _filter;
    /// <summary>
    /// True while UpdateTarget writes TargetWidth and TargetHeight, so their change handlers do not
    /// treat those writes as user edits.
    /// </summary>
    private bool _updatingSize;
    /// <summary>
    /// Records which target side the user edited last; with the aspect locked, the other side is
    /// derived from it.
    /// </summary>
    private bool _heightEdited;
    /// <summary>
    /// The active scale preset in percent, or null once the user enters a custom target size.
    /// </summary>
    private int? _percent = 50;
    /// <summary>
    /// _suggestedPath is the last output path set automatically, and _rawOutputBase is the stem
    /// used to build raw resize output names.
    /// </summary>
    private string? _suggestedPath, _rawOutputBase;

    /// <summary>
    /// Endian mode starts at GrayU16 with 16 bits. UvFill accepts only GrayU8 input and offers outputs
    /// from Nv12 onward in enum order; it returns early so that InputFormats keeps that single
    /// entry. Shift keeps formats up to GrayS32, and Endian keeps GrayU16 through GrayS32.
    /// </summary>
    public ProcessingToolViewModel(ProcessingToolMode mode, IFileTransformService service,
        IFrameLayoutCalculator calculator, IAppTaskRunner tasks, ISettingsService settings)
    {
        Mode = mode; _service = service; _calculator = calculator; _tasks = tasks; _settings = settings;
        if (mode == ProcessingToolMode.Endian)
        {
            InputFormat = PixelFormatId.GrayU16; OutputFormat = PixelFormatId.GrayU16;
            EffectiveBitDepth = 16; StorageBitDepth = 16;
        }
        if (IsUvFill)
        {
            InputFormats = [PixelFormatId.GrayU8];
            Formats = Formats.Where(f => f >= PixelFormatId.Nv12).ToArray();
            OutputFormat = PixelFormatId.Nv12;
            return;
        }
        if (IsShift) Formats = Formats.Where(f => f <= PixelFormatId.GrayS32).ToArray();
        if (mode == ProcessingToolMode.Endian) Formats = Formats.Where(f => f >= PixelFormatId.GrayU16 && f <= PixelFormatId.GrayS32).ToArray();
        InputFormats = Formats;
    }

    public ProcessingToolMode Mode { get; }
    public bool IsRepeat => Mode == ProcessingToolMode.Repeat;
    public bool IsUvFill => Mode == ProcessingToolMode.UvFill;
    public string OptionsTitle => HasConversionOptions ? "帧范围与高级选项" : "帧范围";
    public bool IsSplit => Mode == ProcessingToolMode.Split;
    public bool IsConvert => Mode == ProcessingToolMode.Convert;
    public bool IsShift => Mode == ProcessingToolMode.Shift;
    public bool HasConversionOptions => IsConvert || IsShift;
    /// <summary>
    /// Channel splitting is offered only in split mode and only for inputs at or after Rgb24 in enum
    /// order.
    /// </summary>
    public bool CanSplitChannels => IsSplit && InputFormat >= PixelFormatId.Rgb24;
    public string Title => Mode switch
    {
        ProcessingToolMode.Shift => "像素移位",
        ProcessingToolMode.Split => "文件拆分",
        ProcessingToolMode.Resize => "图像缩放 / Resize",
        ProcessingToolMode.Convert => "格式转换",
        ProcessingToolMode.Endian => "大小端转换",
        ProcessingToolMode.Repeat => "多帧复制生成",
        ProcessingToolMode.UvFill => "UV 平面填充",
        _ => "图像处理"
    };
    public string Description => Mode switch
    {
        ProcessingToolMode.Shift => "对单通道数值按指定的位数左移或右移。",
        ProcessingToolMode.Split => "按原始帧号分文件保存。可将每帧分离成独立的 Y、U、V 或 RGB 通道，保留各自采样尺寸。",
        ProcessingToolMode.Convert => "PNG / JPG / BMP 与 H.264 / H.265 自动识别。按后缀编码输出（静态图单帧，视频 25 fps），输出格式用于 RAW 或 U16 灰度 PNG。",
        ProcessingToolMode.Endian => "对 16/32-bit 数值元素交换字节序，不改变数值位模式。",
        ProcessingToolMode.Repeat => "将单帧或帧序列复制成新的多帧 Raw 文件。",
        ProcessingToolMode.UvFill => "以 U8C1 作为 Y 平面，填充 U/V 后构造 420SP、420P、422SP 或 422P。",
        _ => string.Empty
    };
    public string ActionText => Mode switch
    {
        ProcessingToolMode.Shift => "执行移位",
        ProcessingToolMode.Split => "开始拆分",
        ProcessingToolMode.Repeat => "生成多帧",
        ProcessingToolMode.Endian => "转换端序",
        ProcessingToolMode.UvFill => "构造 YUV",
        _ => "开始转换"
    };
    public IReadOnlyList<PixelFormatId> InputFormats { get; }
    public bool CanConvertNumeric => IsConvert && NumericPair;
    /// <summary>
    /// Both formats must lie at or before GrayS32 in enum order, and the output must be raw or a
    /// GrayU16 grayscale PNG.
    /// </summary>
    private bool NumericPair =>
        InputFormat <= PixelFormatId.GrayS32 && OutputFormat <= PixelFormatId.GrayS32 &&
        (!MediaFile.IsEncoded(PathInput.Clean(OutputPath)) || IsGrayPng);
    private bool IsGrayPng => OutputFormat == PixelFormatId.GrayU16 && Bayer == BayerPattern.None &&
        Path.GetExtension(PathInput.Clean(OutputPath)).Equals(".png", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// IncludeCancelCommand generates a companion cancel command that signals this token.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task RunAsync(CancellationToken token)
    {
        // The cleaned paths are written back so the bound text boxes show what will be used.
        InputPath = PathInput.Clean(InputPath); OutputPath = PathInput.Clean(OutputPath);
        if (!File.Exists(InputPath) || string.IsNullOrWhiteSpace(OutputPath))
        { Status = "输入文件不存在，或输出路径为空。";
            MessageBox.Show(Status, "无法开始处理", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        IsBusy = true; ProgressPercent = 0; MediaFile? media = null;
        try
        {
            var path = OutputPath;
            var resize = Mode == ProcessingToolMode.Resize;
            // && binds tighter than ||, so split mode always splits, and convert or shift split
            // only when SplitFrames is set.
            var split = IsSplit || HasConversionOptions && SplitFrames;
            var planes = CanSplitChannels && SplitChannels;
            // Resizing onto the input file is refused; full paths are compared without regard to
            // case.
            if (resize && Path.GetFullPath(InputPath).Equals(Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("请为缩放结果选择其他文件名。");
            // Only resize and the conversion tools may produce an encoded file; the other tools
            // must write raw pixels.
            if (!resize && !HasConversionOptions && MediaFile.IsEncoded(path))
                throw new InvalidOperationException("此工具输出原始像素，请改用 RAW 后缀或使用格式转换。");
            var encoded = MediaFile.IsEncoded(path);
            // Endian mode always reads the input as little-endian and writes it as big-endian (see
            // the destination spec below), whatever the byte-order selectors show.
            var input = CreateSpec(InputFormat, Mode == ProcessingToolMode.Endian ? ByteOrder.LittleEndian : InputByteOrder, InputBitAlignment);
            Status = MediaFile.IsVideo(InputPath) ? "正在解码视频到临时目录…" : "正在读取…";
            media = await MediaFile.OpenAsync(InputPath, input, _calculator, token);
            var source = media.Source;
            // Decoded media carries its own spec, which replaces the one built from the UI. It is
            // checked against the tool's allowed inputs and then copied back to the UI.
            if (media.IsDecoded)
            {
                input = source.ImageSpec;
                if (!InputFormats.Contains(input.PixelFormat))
                    throw new InvalidDataException("当前工具不支持该输入格式，请先用格式转换生成兼容的数据。");
                ApplyInput(input);
            }
            // A partial trailing frame is an error only for resize, split and shift; the other
            // tools go ahead with the complete frames.
            if ((resize || split || IsShift) && source.TailBytes != 0)
                throw new InvalidDataException("文件末尾有不足一帧的数据，请检查宽高、位深或 RAW 打包方式。");
            var last = LastFrame <= 0 ? source.CompleteFrameCount : LastFrame;
            if (FirstFrame < 1 || last < FirstFrame || last > source.CompleteFrameCount)
                throw new ArgumentOutOfRangeException(nameof(LastFrame), $"帧范围应在 1–{source.CompleteFrameCount:N0} 之间。");
            // The 1-based UI range becomes a zero-based start paired with the unchanged last
            // number, so frames 3 to 5 give FrameRange(2, 5).
            var range = new FrameRange(FirstFrame - 1, last);
            // Progress<T> captures the context it is created on, so the percent updates reach the
            // bound property from the creating thread.
            var progress = new Progress<OperationProgress>(p => ProgressPercent = p.Fraction * 100d);
            var overwrite = _settings.Current.ProcessingValue.OverwriteExisting ? OverwritePolicy.Overwrite : OverwritePolicy.Skip;
            var originalPath = media.OriginalPath;

            // Wraps each job in the task runner under a name and the output path. When the media
            // was decoded and its decoded source file no longer exists, the original file is
            // reopened and must yield the same spec and frame count before the job runs.
            async Task<TransformResult> RunTask(string name, Func<FileSource, IProgress<OperationProgress>, CancellationToken, Task<TransformResult>> process) =>
                await _tasks.RunAsync(name, path, async (p, ct) =>
                {
                    if (!media.IsDecoded || File.Exists(source.Path)) return await process(source, p, ct);
                    using var reopened = await MediaFile.OpenAsync(originalPath, input, _calculator, ct);
                    if (reopened.Source.ImageSpec != input || reopened.Source.CompleteFrameCount != source.CompleteFrameCount)
                        throw new InvalidDataException("原文件规格已变化，请重新打开。");
                    return await process(reopened.Source, p, ct);
                }, progress, token);

            TransformResult result;
            // Per-channel output needs both the user option and a decoded input format at or after
            // Rgb24; no transform request is passed, so frames are split as they are.
            if (IsSplit) result = await RunTask("文件拆分",
                (current, p, ct) => FrameSplitter.WriteAsync(current, range, path, planes && input.PixelFormat >= PixelFormatId.Rgb24, null, _calculator, p, ct));
            else if (IsRepeat)
            {
                // Values are copied before the task starts, so later edits in the UI do not alter
                // the running job.
                var copies = RepeatCount;
                var repeat = RepeatMode;
                result = await RunTask("帧复制",
                    (current, p, ct) => _service.RepeatAsync(new FrameRepeatRequest(current, range, copies, repeat), path, overwrite, p, ct));
            }
            else
            {
                // Encoded outputs other than a grayscale PNG are produced from Rgb24 frames.
                var format = encoded ? PixelFormatId.Rgb24 : OutputFormat;
                if (encoded && IsGrayPng) format = PixelFormatId.GrayU16;
                // Resize keeps the input spec with the target size and drops the row stride, which
                // belonged to the old width. Other tools build the output spec from the selectors,
                // and Endian keeps the input bit alignment.
                var destination = resize ? input with
                {
                    Width = TargetWidth,
                    Height = TargetHeight,
                    RowStrideBytes = null
                } : CreateSpec(format, Mode == ProcessingToolMode.Endian ? ByteOrder.BigEndian : OutputByteOrder,
                    Mode == ProcessingToolMode.Endian ? InputBitAlignment : OutputBitAlignment, true);
                if (IsShift)
                {
                    if (encoded && !IsGrayPng) throw new InvalidOperationException("移位结果请保存为原始数据或 U16C1 灰度 PNG。");
                    if (!NumericPair || IsSignedNumeric(input.PixelFormat) != IsSignedNumeric(format))
                        throw new InvalidOperationException("移位需要同为有符号或无符号的单通道输入和输出。");
                    // Left shifts are bounded by the destination storage bits and right shifts by
                    // the input storage bits; for GrayU16 the count must be 0 to 15.
                    var limit = ShiftLeft ? destination.StorageBitDepth : input.StorageBitDepth;
                    if (ShiftCount < 0 || ShiftCount >= limit)
                        throw new InvalidOperationException($"移位位数应在 0 至 {limit - 1} 之间。");
                }
                var kind = resize ? FrameTransformKind.Resize : ResolveKind(format);
                // The source is a placeholder here; each run replaces it through a with-expression
                // with the source that RunTask supplies.
                var request = new FrameTransformRequest
                {
                    Source = media.Source,
                    FrameRange = range,
                    DestinationSpec = destination,
                    Kind = kind,
                    ResizeFilter = Filter,
                    NumericMode = NumericMode,
                    OverflowPolicy = OverflowPolicy,
                    ShiftCount = ShiftCount,
                    ShiftLeft = ShiftLeft,
                    UValue = UValue,
                    VValue = VValue,
                    AutoStretch = IsConvert
                        && (kind is FrameTransformKind.RgbLayout or FrameTransformKind.RgbToYuv or FrameTransformKind.YuvLayout or FrameTransformKind.YuvToRgb
                            ? StretchColor : AutoStretchC1ToColor)
                };
                result = await RunTask(resize ? "文件缩放" : IsShift ? "像素移位" : "图像转换",
                    async (current, p, ct) =>
                    {
                        var job = request with { Source = current };
                        if (split) return await FrameSplitter.WriteAsync(current, range, path, false, job, _calculator, p, ct);
                        if (!encoded) return await _service.TransformAsync(job, path, overwrite, p, ct);
                        // The transform writes to a raw path that MediaFile.WriteAsync provides,
                        // then the raw data is encoded to the target; the reported length is read
                        // from the finished file.
                        var encodedPath = await MediaFile.WriteAsync(path, destination, range.Count, overwrite,
                            async raw => (await _service.TransformAsync(job, raw, overwrite, p, ct)).OutputPath, ct);
                        return new TransformResult(encodedPath, new FileInfo(encodedPath).Length, range.Count, false);
                    });
            }
            Status = $"完成：{result.OutputFrameCount} 帧，{result.LengthBytes:N0} 字节 → {result.OutputPath}";
        }
        catch (OperationCanceledException) { Status = "任务已取消，未保留不完整输出。"; }
        catch (Exception ex) { Status = "处理失败：" + ex.Message;
            MessageBox.Show(Status, "处理失败", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { media?.Dispose(); IsBusy = false; }
    }

    /// <summary>
    /// Width and height always come from the input fields; resize overrides them afterwards. 16-bit
    /// formats take their effective depth from the output field for conversion outputs and from the
    /// input field otherwise, except in Endian mode, where both depths are fixed at 16. Bayer is
    /// kept only on input specs for GrayU8 or GrayU16.
    /// </summary>
    private ImageSpec CreateSpec(PixelFormatId format, ByteOrder order, BitAlignment alignment, bool output = false)
    {
        var (effective, storage) = format switch
        {
            PixelFormatId.GrayU16 or PixelFormatId.GrayS16 => Mode == ProcessingToolMode.Endian ? (16, 16) : output && HasConversionOptions ? (OutputEffectiveBitDepth, 16) : (EffectiveBitDepth, 16),
            PixelFormatId.GrayU32 or PixelFormatId.GrayS32 => (32, 32),
            _ => (8, 8)
        };
        return new ImageSpec
        {
            Width = Width,
            Height = Height,
            PixelFormat = format,
            Bayer = !output && (format == PixelFormatId.GrayU8 || format == PixelFormatId.GrayU16) ? Bayer : BayerPattern.None,
            EffectiveBitDepth = effective,
            StorageBitDepth = storage,
            ByteOrder = order,
            BitAlignment = alignment
        };
    }

    /// <summary>
    /// Classifies each side by enum range, with gray as GrayU8 to GrayS32 and planar (YUV) as Nv12 to Yvu444P.
    /// Mixed gray and planar pairs are checked first, then a side outside both ranges is handled by
    /// what the other side is; when neither side falls in either range, the result is RgbLayout.
    /// </summary>
    private FrameTransformKind ResolveKind(PixelFormatId output)
    {
        if (Mode == ProcessingToolMode.Endian) return FrameTransformKind.EndianSwap;
        if (IsShift) return FrameTransformKind.Shift;
        if (Mode == ProcessingToolMode.UvFill) return FrameTransformKind.UvFill;
        bool inputGray = InputFormat is >= PixelFormatId.GrayU8 and <= PixelFormatId.GrayS32;
        bool outputGray = output is >= PixelFormatId.GrayU8 and <= PixelFormatId.GrayS32;
        if (inputGray && outputGray) return FrameTransformKind.NumericConvert;
        bool inputPlanar = InputFormat is >= PixelFormatId.Nv12 and <= PixelFormatId.Yvu444P;
        bool outputPlanar = output is >= PixelFormatId.Nv12 and <= PixelFormatId.Yvu444P;
        if (inputPlanar && outputPlanar) return FrameTransformKind.YuvLayout;
        if (inputGray && outputPlanar) return FrameTransformKind.GrayToYuv;
        if (inputPlanar && outputGray) return FrameTransformKind.YuvToGray;
        if (inputGray) return FrameTransformKind.GrayToRgb;
        if (outputGray) return FrameTransformKind.RgbToGray;
        if (inputPlanar) return FrameTransformKind.YuvToRgb;
        if (outputPlanar) return FrameTransformKind.RgbToYuv;
        return FrameTransformKind.RgbLayout;
    }

    public bool ShowRawTools => Mode is ProcessingToolMode.Convert or ProcessingToolMode.Resize;
    /// <summary>
    /// The getter shows the percent as text, or null for a custom size; the setter ignores null and
    /// the current value, and otherwise applies the preset.
    /// </summary>
    public string? ScalePreset { get => _percent?.ToString(); set { if (value is not null && value != ScalePreset) ScaleTo(value); } }

    /// <summary>
    /// For raw input, a spec built from the current fields is passed to RawHints, and the UI is
    /// updated only if the name changed something. Only resize and split go on to read image
    /// headers or suggest outputs.
    /// </summary>
    private void ReadInputHints(string path)
    {
        if (!File.Exists(path)) return;
        if (Mode == ProcessingToolMode.Resize) _rawOutputBase = null;
        try
        {
            var kind = MediaFile.DetectInput(path);
            if (kind == MediaFile.InputKind.Raw)
            {
                var spec = CreateSpec(InputFormat, InputByteOrder, InputBitAlignment);
                var hinted = RawHints.FromName(path, spec);
                if (hinted != spec) ApplyInput(hinted);
            }
            if (Mode is not (ProcessingToolMode.Resize or ProcessingToolMode.Split)) return;
            if (kind == MediaFile.InputKind.Image)
            {
                using var stream = File.OpenRead(path);
                // DelayCreation reads the header of the first frame without decoding its pixels;
                // Gray16 maps to GrayU16, Gray8 to GrayU8, and any other format to Rgb24.
                var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None).Frames[0];
                Width = frame.PixelWidth; Height = frame.PixelHeight;
                InputFormat = frame.Format == PixelFormats.Gray16 ? PixelFormatId.GrayU16
                    : frame.Format == PixelFormats.Gray8 ? PixelFormatId.GrayU8 : PixelFormatId.Rgb24;
                // Setting InputFormat has already reset StorageBitDepth, so the effective depth
                // follows it.
                EffectiveBitDepth = StorageBitDepth; Bayer = BayerPattern.None;
            }
            if (IsSplit)
            {
                // Split mode treats AVC and HEVC input as I420 and returns without proposing a
                // resize output.
                if (kind is MediaFile.InputKind.Avc or MediaFile.InputKind.Hevc) InputFormat = PixelFormatId.I420;
                return;
            }
            // An output path is proposed only when the field is empty or still holds the previous
            // proposal.
            if (string.IsNullOrWhiteSpace(OutputPath) || OutputPath == _suggestedPath)
            {
                var name = Path.GetFileNameWithoutExtension(path);
                var dir = Path.GetDirectoryName(path) ?? "";
                if (kind == MediaFile.InputKind.Raw)
                {
                    // Removes a size token that stands alone, then tidies separators;
                    // "scene_1920x1080_nv12" becomes "scene_nv12", the stem becomes
                    // "scene_nv12_resized", and at 960 x 540 the path ends
                    // "scene_nv12_resized_960x540.raw".
                    name = Regex.Replace(name, @"(?i)(?<![a-z0-9])\d{1,6}[x×]\d{1,6}(?![a-z0-9])", "").Trim('_', '-');
                    _rawOutputBase = Path.Combine(dir, name.Replace("__", "_") + "_resized");
                    SuggestRawPath();
                }
                else
                {
                    // An encoded input keeps its own extension; otherwise images get .png, AVC
                    // gets .h264 and the remaining kinds get .h265.
                    var ext = MediaFile.IsEncoded(path) ? Path.GetExtension(path)
                        : kind == MediaFile.InputKind.Image ? ".png"
                        : kind == MediaFile.InputKind.Avc ? ".h264" : ".h265";
                    OutputPath = _suggestedPath = Path.Combine(dir, name + "_resized" + ext);
                }
            }
            Status = kind == MediaFile.InputKind.Raw ? "请确认原图尺寸、格式与 Bayer 排列。仅支持未紧凑打包的 RAW。"
                : kind == MediaFile.InputKind.Image ? $"已读取原图尺寸 {Width} × {Height}" : "视频将在解码后按实际尺寸计算比例。";
        }
        catch (Exception ex) { Status = "无法预读文件规格，" + ex.Message; }
    }

    /// <summary>
    /// GrayS32 counts as signed alongside GrayS8 and GrayS16, and the shift check requires input and
    /// output to agree on this.
    /// </summary>
    internal static bool IsSignedNumeric(PixelFormatId id) => id is
        PixelFormatId.GrayS8 or PixelFormatId.GrayS16 or PixelFormatId.GrayS32;

    private void SuggestRawPath()
    {
        // Does nothing until a raw stem is known, and never replaces a path the user typed.
        if (_rawOutputBase is null || !string.IsNullOrWhiteSpace(OutputPath) && OutputPath != _suggestedPath) return;
        OutputPath = _suggestedPath = $"{_rawOutputBase}_{TargetWidth}x{TargetHeight}.raw";
    }

    /// <summary>
    /// InputFormat is set before the depth and Bayer because its change handler resets both;
    /// setting them afterwards keeps the spec's values.
    /// </summary>
    private void ApplyInput(ImageSpec spec)
    {
        Width = spec.Width; Height = spec.Height; InputFormat = spec.PixelFormat;
        EffectiveBitDepth = spec.EffectiveBitDepth;
        InputByteOrder = spec.ByteOrder; InputBitAlignment = spec.BitAlignment; Bayer = spec.Bayer;
    }

    /// <summary>
    /// Ignores writes made by UpdateTarget itself. A real edit clears the preset, records the
    /// edited side and recomputes the other side.
    /// </summary>
    private void EditTarget(bool height)
    {
        if (_updatingSize) return;
        _percent = null; OnPropertyChanged(nameof(ScalePreset)); _heightEdited = height; UpdateTarget();
    }
    /// <summary>
    /// The percent comes from the command parameter and is parsed with int.Parse, which throws on
    /// non-numeric text.
    /// </summary>
    [RelayCommand] private void ScaleTo(string percent) { _percent = int.Parse(percent); OnPropertyChanged(nameof(ScalePreset)); UpdateTarget(); }
    private void UpdateTarget()
    {
        // Rounds half away from zero and never returns less than 1.
        static int Scale(double value) => (int)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 1, int.MaxValue);
        if (Mode != ProcessingToolMode.Resize || Width <= 0 || Height <= 0) return;
        _updatingSize = true;
        // At 1920 x 1080, a 33 percent preset gives 634 x 356. With the aspect locked, typing a
        // height of 720 gives a width of 1280.
        if (_percent is { } percent) { TargetWidth = Scale(Width * (percent / 100d)); TargetHeight = Scale(Height * (percent / 100d)); }
        else if (LockAspect) { if (_heightEdited) TargetWidth = Scale(TargetHeight * (double)Width / Height); else TargetHeight = Scale(TargetWidth * (double)Height / Width); }
        _updatingSize = false;
        // Called after every recompute, so a proposed raw name keeps following the target size.
        SuggestRawPath();
    }

    partial void OnInputPathChanged(string value)
    {
        ProgressPercent = 0;
        // While a run is active, a path change only resets progress.
        if (IsBusy) return;
        Status = "输入已更新，请确认规格后开始。";
        var path = PathInput.Clean(value);
        if (HasConversionOptions || Mode is ProcessingToolMode.Resize or ProcessingToolMode.Split) ReadInputHints(path);
        // Split mode proposes the input name with a .raw extension unless the user has chosen
        // another output.
        if (IsSplit && File.Exists(path) && (string.IsNullOrWhiteSpace(OutputPath) || OutputPath == _splitSuggestion))
            OutputPath = _splitSuggestion = Path.ChangeExtension(path, ".raw");
    }
    partial void OnOutputPathChanged(string value) { ProgressPercent = 0; if (!IsBusy) Status = "输出路径已更新。"; }
    partial void OnWidthChanged(int value) => UpdateTarget();
    partial void OnHeightChanged(int value) => UpdateTarget();
    partial void OnInputFormatChanged(PixelFormatId value)
    {
        // Resets both depths from the format range, with GrayU16 to GrayS16 at 16 bits and GrayU32 or
        // GrayS32 at 32, so a spec applied afterwards must set its own effective depth again.
        if (value is >= PixelFormatId.GrayU16 and <= PixelFormatId.GrayS16) (EffectiveBitDepth, StorageBitDepth) = (16, 16);
        else if (value is PixelFormatId.GrayU32 or PixelFormatId.GrayS32) (EffectiveBitDepth, StorageBitDepth) = (32, 32);
        else (EffectiveBitDepth, StorageBitDepth) = (8, 8);
        if (value != PixelFormatId.GrayU8 && value != PixelFormatId.GrayU16) Bayer = BayerPattern.None;
        if (!CanSplitChannels) SplitChannels = false;
        // Shift mirrors a single-channel input into the output, except during a run, where a
        // decoded spec is applied. Endian and UvFill copy every new input format to OutputFormat.
        if (IsShift && !IsBusy && value <= PixelFormatId.GrayS32) OutputFormat = value;
        if (Mode is ProcessingToolMode.Endian or ProcessingToolMode.UvFill) OutputFormat = value;
    }
    /// <summary>
    /// Derives the output effective depth from the same ranges that set the input depths.
    /// </summary>
    partial void OnOutputFormatChanged(PixelFormatId value) => OutputEffectiveBitDepth =
        value is >= PixelFormatId.GrayU16 and <= PixelFormatId.GrayS16 ? 16
        : value is PixelFormatId.GrayU32 or PixelFormatId.GrayS32 ? 32 : 8;
    partial void OnTargetWidthChanged(int value) => EditTarget(false);
    partial void OnTargetHeightChanged(int value) => EditTarget(true);
    /// <summary>
    /// Toggling the lock leaves preset mode and recomputes the target from the side edited last.
    /// </summary>
    partial void OnLockAspectChanged(bool value) { _percent = null; OnPropertyChanged(nameof(ScalePreset)); UpdateTarget(); }
}
