/*
 * Runs a page that either averages several raw single-channel image files or adds or subtracts two
 * of them, depending on the mode fixed at construction. Bound properties hold the raw spec, frame
 * range, weights and options. RunAsync checks them, copies them into locals, and hands the work to
 * the task runner, which reports progress back into ProgressPercent. Inside the job, each file is
 * opened with the spec and checked to be single-channel. The frame range is then resolved against
 * the shortest input before the file service writes the output. Editing the inputs or output
 * resets progress, and changing the format resets the effective bit depth.
 */
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrismLoupe.App.Services;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;
using PrismLoupe.Core.Settings;
namespace PrismLoupe.App.ViewModels;
public sealed partial class ImageMathViewModel:ObservableObject
{
    private readonly IImageMathFileService _service;
    private readonly IFrameLayoutCalculator _calculator;
    private readonly IAppTaskRunner _tasks;
    private readonly ISettingsService _settings;
    [ObservableProperty] private string _inputPaths=string.Empty;
    [ObservableProperty] private string _outputPath=string.Empty;
    [ObservableProperty] private int _width=1920;
    [ObservableProperty] private int _height=1080;
    [ObservableProperty] private int _effectiveBitDepth=8;
    [ObservableProperty,NotifyPropertyChangedFor(nameof(Is16Bit))] private PixelFormatId _format;
    /// <summary>
    /// FirstFrame is 1-based. A LastFrame of 0 means through the last complete frame of the
    /// shortest input.
    /// </summary>
    [ObservableProperty] private long _firstFrame=1,_lastFrame;
    [ObservableProperty] private ImageArithmeticKind _arithmeticKind;
    [ObservableProperty] private string _weightsText=string.Empty;
    [ObservableProperty] private IntegerRoundingMode _roundingMode;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _status="填写输入、规格与输出路径后即可开始。";
    /// <summary>
    /// Only formats whose enum value is at or below GrayS32 are offered, which is the same
    /// bound that opened files are checked against.
    /// </summary>
    public IReadOnlyList<PixelFormatId> Formats { get; } = [..Enum.GetValues<PixelFormatId>().Where(f=>f<=PixelFormatId.GrayS32)];
    public IReadOnlyList<ImageArithmeticKind> ArithmeticKinds { get; } = Enum.GetValues<ImageArithmeticKind>();
    public IReadOnlyList<IntegerRoundingMode> RoundingModes { get; } = Enum.GetValues<IntegerRoundingMode>();
    public ImageMathViewModel(ImageMathPageMode mode,IImageMathFileService service,IFrameLayoutCalculator calculator,IAppTaskRunner tasks,ISettingsService settings){Mode=mode;_service=service;_calculator=calculator;_tasks=tasks;_settings=settings;}
    public ImageMathPageMode Mode { get; }
    public bool IsMean=>Mode==ImageMathPageMode.Mean;
    public bool IsArithmetic=>!IsMean;
    public bool Is16Bit=>Format is PixelFormatId.GrayS16 or PixelFormatId.GrayU16;
    public string Title=>Mode==ImageMathPageMode.Mean?"多图均值合成":"双图像素加减";
    public string Description=>Mode==ImageMathPageMode.Mean?"对最多 16 个同规格输入逐像素求均值，可设置权重和整数舍入方式。":"对两个同规格输入逐像素相加或相减，结果使用饱和策略避免数值回绕。";
    public string InputHint=>Mode==ImageMathPageMode.Mean?"选择 2–16 个文件；路径将用分号分隔":"必须恰好选择两个文件（A 与 B）";
    public string ActionText=>Mode==ImageMathPageMode.Mean?"开始计算均值":"开始图像运算";
    [RelayCommand(IncludeCancelCommand=true)] private async Task RunAsync(CancellationToken token)
    {
        OutputPath=PathInput.Clean(OutputPath);
        try
        {
            var paths=PathInput.Split(InputPaths);
            if(paths.Length==0||string.IsNullOrWhiteSpace(OutputPath))throw new ArgumentException("请输入文件和输出路径。");
            if(IsMean&&(paths.Length<2||paths.Length>16))throw new ArgumentException("请选择 2 至 16 个输入文件。");
            if(IsArithmetic&&paths.Length!=2)throw new ArgumentException("图像加减需要两个输入文件。");
            // The job below reads these locals rather than the bound properties, so edits made in
            // the UI during a run do not reach it.
            var rawSpec=CreateSpec();var output=OutputPath;var first=FirstFrame;var last=LastFrame;var rounding=RoundingMode;var kind=ArithmeticKind;var policy=_settings.Current.ProcessingValue.OverwriteExisting?OverwritePolicy.Overwrite:OverwritePolicy.Skip;
            // Entries may be split by an ASCII or full-width comma and are parsed with the
            // invariant culture, so "1.5" works in any locale. Blank text gives null weights. A
            // non-numeric or empty entry throws and ends in the general error handler. The number
            // of weights is not checked against the number of paths here.
            double[]? weights=IsMean&&!string.IsNullOrWhiteSpace(WeightsText)?WeightsText.Split(new[]{',','，'},StringSplitOptions.TrimEntries).Select(w=>double.Parse(w,CultureInfo.InvariantCulture)).ToArray():null;
            ProgressPercent=0;Status="等待处理…";
            // Each reported fraction is scaled to a percentage, so 0.25 shows as 25.
            var progress=new Progress<OperationProgress>(p=>ProgressPercent=p.Fraction*100);
            var result=await _tasks.RunAsync(IsMean?"多图均值":"图像加减",output,async(p,ct)=>
            {
                var inputs=new List<MediaFile>();
                try
                {
                    foreach(var path in paths)
                    {
                        // Each file is added to the list right after opening and before the format
                        // check, so the finally block disposes it even when that check throws.
                        var input=await MediaFile.OpenAsync(path,rawSpec,_calculator,ct);
                        inputs.Add(input);
                        if(input.Source.ImageSpec.PixelFormat>PixelFormatId.GrayS32)throw new InvalidDataException("图像运算仅支持单通道数据，请先将彩色图转换为灰度图。");
                    }
                    var sources=inputs.Select(i=>i.Source).ToArray();
                    // For example, inputs with 100 and 80 complete frames give available 80. With
                    // LastFrame 0, lastFrame becomes 80.
                    long available=sources.Min(s=>s.CompleteFrameCount);long lastFrame=last==0?available:last;
                    // For example, first 0, or last 90 against 80 available, is rejected with the
                    // valid span in the message.
                    if(first<1||lastFrame<first||lastFrame>available)throw new ArgumentException($"帧范围应在 1–{available} 之间。");
                    // The 1-based first frame becomes a zero-based start, while lastFrame is passed
                    // unchanged.
                    var range=new FrameRange(first-1,lastFrame);
                    // The output takes the first input's spec. The callback receives a path, runs
                    // the matching service call into it, and returns the service's output path.
                    var savedPath=await MediaFile.WriteAsync(output,sources[0].ImageSpec,range.Count,policy,async path=>
                    {
                        // Arithmetic always treats the first path as A and the second as B, and
                        // always uses saturation.
                        var r=IsMean?await _service.MeanAsync(sources,range,weights,rounding,path,policy,p,ct):await _service.ArithmeticAsync(sources[0],sources[1],range,kind,OverflowPolicy.Saturate,path,policy,p,ct);
                        return r.OutputPath;
                    },ct);
                    // The byte count is read from the saved file on disk.
                    return new TransformResult(savedPath,new FileInfo(savedPath).Length,range.Count,false);
                }
                finally{foreach(var i in inputs)i.Dispose();}
            },progress,token);
            Status=$"完成：{result.OutputFrameCount} 帧，{result.LengthBytes:N0} 字节 → {result.OutputPath}";
        }
        catch(OperationCanceledException){Status="已取消，未保留不完整输出。";}
        catch(Exception ex){Status="处理失败："+ex.Message;MessageBox.Show(Status,"图像计算失败",MessageBoxButton.OK,MessageBoxImage.Error);}
    }

    private ImageSpec CreateSpec()
    {
        // GrayU16 and GrayS16 map to 16 bits, GrayU32 and GrayS32 map to 32, and everything else
        // maps to 8.
        var bits=Format==PixelFormatId.GrayS16||Format==PixelFormatId.GrayU16?16:Format==PixelFormatId.GrayS32||Format==PixelFormatId.GrayU32?32:8;
        // Only 16-bit formats keep the user's effective depth. For example, GrayU16 with 12
        // gives storage 16 and effective 12. Other formats use the storage depth.
        var effective=bits==16?EffectiveBitDepth:bits;
        return new(){Width=Width,Height=Height,PixelFormat=Format,EffectiveBitDepth=effective,StorageBitDepth=bits};
    }
    partial void OnInputPathsChanged(string value){ProgressPercent=0;Status="输入已更新，请确认规格与高级选项。";}
    partial void OnOutputPathChanged(string value){ProgressPercent=0;Status="输出路径已更新。";}
    /// <summary>
    /// This uses the same mapping as CreateSpec, so switching format resets the effective depth to
    /// the full storage depth. A 16-bit format then starts at 16, which the user can lower.
    /// </summary>
    partial void OnFormatChanged(PixelFormatId value){EffectiveBitDepth=value==PixelFormatId.GrayS16||value==PixelFormatId.GrayU16?16:value==PixelFormatId.GrayS32||value==PixelFormatId.GrayU32?32:8;}
}
