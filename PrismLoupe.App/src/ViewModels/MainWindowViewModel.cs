/*
 * Builds the workbench's navigation model and routes page selection to the view models injected
 * into the constructor. The constructor creates one ProcessingToolViewModel per transform key and
 * one ImageMathViewModel per math key. It arranges every navigation item into tool groups plus a
 * system group, and starts a one-minute clock. Navigate either raises a request event for pages
 * shown outside the content area, or resolves the key to a content view model and recomputes every
 * page flag from it. Search text rebuilds HomeGroups from the fixed tool groups.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;
using PrismLoupe.Core.Settings;

namespace PrismLoupe.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Navigate clears Active on the old item before assigning a new one and sets Active on it
    /// afterwards, so the highlighted item follows this property.
    /// </summary>
    [ObservableProperty]
    private NavigationItem _currentPage;

    [ObservableProperty]
    private bool _isHome;

    /// <summary>
    /// Null on the home page, and also when a key maps to no view model.
    /// </summary>
    [ObservableProperty]
    private object? _currentContent;

    /// <summary>
    /// Navigate recomputes this and the other Is*Page flags from the requested key on every content
    /// navigation, so leaving a page clears its flag.
    /// </summary>
    [ObservableProperty]
    private bool _isGeneratePage;

    [ObservableProperty]
    private bool _isProcessingToolPage;

    [ObservableProperty]
    private bool _isViewerPage;

    [ObservableProperty]
    private bool _isMathPage;

    [ObservableProperty]
    private bool _isOverlayPage;

    [ObservableProperty]
    private bool _isTaskCenterPage;

    [ObservableProperty]
    private bool _isSettingsPage;

    [ObservableProperty]
    private bool _isAboutPage;

    /// <summary>
    /// Null whenever the current page is not one of the ProcessingTools keys.
    /// </summary>
    [ObservableProperty]
    private ProcessingToolViewModel? _currentProcessingTool;

    [ObservableProperty]
    private ImageMathViewModel? _currentMathTool;

    [ObservableProperty]
    private string _statusText = "● 就绪";

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Refreshed by the clock timer rather than on demand.
    /// </summary>
    [ObservableProperty]
    private string _currentDateTime;

    private readonly NavigationItem _home;
    private readonly NavigationItem _viewer;
    /// <summary>
    /// Only the tool groups, without the system group; both the home page and search filtering read
    /// from this array.
    /// </summary>
    private readonly NavigationGroup[] _toolGroups;
    private readonly DispatcherTimer _clockTimer;

    public MainWindowViewModel(
        GenerateFileViewModel generation,
        ViewerViewModel viewer,
        OverlayViewModel overlayViewModel,
        CompareViewModel compareViewModel,
        TaskCenterViewModel taskCenter,
        SettingsViewModel settingsViewModel,
        AboutViewModel aboutViewModel,
        IFileTransformService transformService,
        IImageMathFileService mathService,
        IFrameLayoutCalculator calculator,
        Services.IAppTaskRunner taskRunner,
        ISettingsService settingsService)
    {
        Generation = generation;
        Viewer = viewer;
        Overlay = overlayViewModel;
        Compare = compareViewModel;
        TaskCenter = taskCenter;
        Settings = settingsViewModel;
        About = aboutViewModel;
        // Keys match the NavigationItem keys below, because Navigate looks pages up here by key;
        // "increment" maps to Repeat mode. Each tool has its own instance, so its state is kept
        // while switching pages.
        ProcessingTools = new Dictionary<string, ProcessingToolViewModel>
        {
            ["resize"] = new(ProcessingToolMode.Resize, transformService, calculator, taskRunner, settingsService),
            ["split"] = new(ProcessingToolMode.Split, transformService, calculator, taskRunner, settingsService),
            ["convert"] = new(ProcessingToolMode.Convert, transformService, calculator, taskRunner, settingsService),
            ["endian"] = new(ProcessingToolMode.Endian, transformService, calculator, taskRunner, settingsService),
            ["increment"] = new(ProcessingToolMode.Repeat, transformService, calculator, taskRunner, settingsService),
            ["uv"] = new(ProcessingToolMode.UvFill, transformService, calculator, taskRunner, settingsService),
            ["shift"] = new(ProcessingToolMode.Shift, transformService, calculator, taskRunner, settingsService)
        };
        // Looked up after ProcessingTools in Navigate, so a key present in both would resolve to
        // the processing tool.
        MathTools = new Dictionary<string, ImageMathViewModel>
        {
            ["mean"] = new(ImageMathPageMode.Mean, mathService, calculator, taskRunner, settingsService),
            ["arithmetic"] = new(ImageMathPageMode.Arithmetic, mathService, calculator, taskRunner, settingsService)
        };

        // Keys are what Navigate dispatches on; a key handled by neither the switch nor a
        // dictionary falls back to the home page.
        _home = new NavigationItem("home", "首页", "功能概览与快捷入口");
        var generationItem = new NavigationItem("generate", "生成测试文件", "生成多格式、多帧测试数据", "生成多格式、多帧数据");
        var resize = new NavigationItem("resize", "图像缩放 / Resize", "按比例或指定尺寸缩放，支持 Bayer RAW", "调整尺寸，支持 Bayer RAW");
        var convert = new NavigationItem("convert", "格式转换", "转换像素格式与位深，可选逐帧输出", "转换像素格式与位深");
        var split = new NavigationItem("split", "文件拆分", "按帧导出，或分离 YUV 和 RGB 各通道", "按帧或按通道导出");
        var histogramItem = new NavigationItem("histogram", "直方图分析", "实时选区、单帧和多帧统计", "选区、单帧和多帧统计");
        _viewer = new NavigationItem("viewer", "文件预览", "查看多帧图像、通道和像素值", "查看多帧、通道和像素值");
        var endian = new NavigationItem("endian", "大小端转换", "交换每个 16 / 32 位数值的字节顺序", "交换 16 / 32 位字节序");
        var mean = new NavigationItem("mean", "多图均值", "最多 16 个输入的均值处理", "计算最多 16 张图的均值");
        var arithmetic = new NavigationItem("arithmetic", "图像加减", "同规格图像饱和加减");
        var increment = new NavigationItem("increment", "多帧复制", "复制并生成多帧数据");
        var uv = new NavigationItem("uv", "UV 填充 / 转换", "由灰度平面构造 YUV 数据");
        var shift = new NavigationItem("shift", "像素移位", "单通道像素左移或右移，可设置位移量和溢出策略", "单通道数值左移或右移");
        var overlay = new NavigationItem("overlay", "图像叠加", "分割对照、透明混合与差异放大", "分割、混合与差异放大");
        var imageCompare = new NavigationItem("imageCompare", "图像对比", "左右联动缩放、切图与 RGB 取色", "联动缩放与 RGB 取色");
        var hexCompare = new NavigationItem("hexCompare", "Hex 对比", "逐字节比较、地址跳转与差异块定位", "字节比较与地址跳转");
        var textCompare = new NavigationItem("textCompare", "文本对比", "左右逐行对齐、字符高亮与差异定位", "逐行对齐与差异定位");
        var tasks = new NavigationItem("tasks", "任务中心", "查看进度、结果与日志");
        var settings = new NavigationItem("settings", "设置", "常规、预览与处理选项");
        var about = new NavigationItem("about", "关于", "版本更新、版权与诊断信息");

        _toolGroups =
        [
            new("查看与分析", [_viewer, histogramItem]),
            new("格式与位深", [convert, endian, uv, shift]),
            new("对比工具", [imageCompare, overlay, hexCompare, textCompare]),
            new("生成与拆分", [generationItem, increment, split]),
            new("图像运算", [resize, mean, arithmetic])
        ];
        // The system group is appended after the tool groups, so it is listed last in the
        // navigation.
        var all = new ObservableCollection<NavigationGroup>();
        foreach (var group in _toolGroups)
        {
            all.Add(group);
        }

        all.Add(new("系统", [tasks, settings, about]));
        NavigationGroups = all;
        // Holds every tool group until OnSearchTextChanged rebuilds it.
        HomeGroups = new ObservableCollection<NavigationGroup>(_toolGroups);
        // Flattens the five tool groups into 16 cards (2+4+4+3+3); search does not alter this
        // collection.
        FeatureCards = new ObservableCollection<NavigationItem>(_toolGroups.SelectMany(group => group.Items));
        // Backing fields are assigned directly, so no change notifications fire during
        // construction and Navigate is not run; this constructor does not set _home.Active.
        _currentPage = _home;
        _isHome = true;
        _currentDateTime = FormatDateTime();
        // DispatcherTimer raises Tick on the dispatcher of the creating thread, so CurrentDateTime
        // is updated there; one minute matches the format's minute resolution.
        _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _clockTimer.Tick += (_, _) => CurrentDateTime = FormatDateTime();
        _clockTimer.Start();
    }

    public string ProductName => "PrismLoupe";
    public string Subtitle => "RAW / YUV 图像与文件处理工作台";
    public string Version => "v" + About.Version;
    public ObservableCollection<NavigationGroup> NavigationGroups { get; }
    /// <summary>
    /// Counts the unfiltered tool groups (5), not the current HomeGroups.
    /// </summary>
    public int HomeGroupCount => _toolGroups.Length;
    public ObservableCollection<NavigationGroup> HomeGroups { get; }
    public ObservableCollection<NavigationItem> FeatureCards { get; }
    public GenerateFileViewModel Generation { get; }
    public ViewerViewModel Viewer { get; }
    public OverlayViewModel Overlay { get; }
    public CompareViewModel Compare { get; }
    public TaskCenterViewModel TaskCenter { get; }
    public SettingsViewModel Settings { get; }
    public AboutViewModel About { get; }
    public IReadOnlyDictionary<string, ProcessingToolViewModel> ProcessingTools { get; }
    public IReadOnlyDictionary<string, ImageMathViewModel> MathTools { get; }

    /// <summary>
    /// These events let the view open panels or windows that are not part of CurrentContent.
    /// </summary>
    public event Action? HistogramRequested;
    public event Action? ImageCompareRequested;
    public event Action<CompareMode>? FileCompareRequested;

    [RelayCommand]
    private void Navigate(NavigationItem page)
    {
        // Switches to the viewer first so it is the current content when the histogram request is
        // raised.
        if (page.Key == "histogram")
        {
            Navigate(_viewer);
            HistogramRequested?.Invoke();
            return;
        }

        // Compare pages change neither CurrentPage nor content; with no subscriber the selection
        // has no effect.
        if (page.Key == "imageCompare")
        {
            ImageCompareRequested?.Invoke();
            return;
        }

        if (page.Key is "hexCompare" or "textCompare")
        {
            FileCompareRequested?.Invoke(page.Key == "hexCompare" ? CompareMode.Hex : CompareMode.Text);
            return;
        }

        // Fixed keys are resolved first, then processing tools, then math tools; "home" yields
        // null on purpose.
        var content = page.Key switch
        {
            "home" => null,
            "generate" => (object)Generation,
            "viewer" => Viewer,
            "overlay" => Overlay,
            "tasks" => TaskCenter,
            "settings" => Settings,
            "about" => About,
            _ => ProcessingTools.TryGetValue(page.Key, out var tool)
                ? tool
                : MathTools.TryGetValue(page.Key, out var math) ? math : null
        };

        CurrentPage.Active = false;
        // Example: key "foo" gives null content, so CurrentPage becomes _home and IsHome is true,
        // while every other flag stays false because it is tested against "foo".
        CurrentPage = content is null && page.Key != "home" ? _home : page;
        CurrentPage.Active = true;
        CurrentContent = content;
        IsHome = CurrentPage.Key == "home";
        IsGeneratePage = page.Key == "generate";
        // TryGetValue sets t to null on a miss, which clears CurrentProcessingTool when leaving a
        // tool page.
        IsProcessingToolPage = ProcessingTools.TryGetValue(page.Key, out var t);
        CurrentProcessingTool = t;
        IsViewerPage = page.Key == "viewer";
        IsMathPage = MathTools.TryGetValue(page.Key, out var m);
        CurrentMathTool = m;
        IsOverlayPage = page.Key == "overlay";
        IsTaskCenterPage = page.Key == "tasks";
        IsSettingsPage = page.Key == "settings";
        IsAboutPage = page.Key == "about";
        // Uses CurrentPage rather than page, so the fallback case reports the ready status.
        StatusText = IsHome ? "● 就绪" : "● 已打开：" + CurrentPage.Title;
    }

    [RelayCommand]
    private void NavigateHome() => Navigate(_home);

    [RelayCommand]
    private void ShowAbout() => Navigate(NavigationGroups.SelectMany(group => group.Items).First(item => item.Key == "about"));

    [RelayCommand]
    private void OpenFile() => Navigate(_viewer);

    /// <summary>
    /// The fixed zh-CN culture keeps month and weekday names independent of the system culture.
    /// </summary>
    private static string FormatDateTime() => DateTime.Now.ToString("MM月dd日 dddd  HH:mm", CultureInfo.GetCultureInfo("zh-CN"));

    /// <summary>
    /// Generated hook that runs after SearchText changes.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        // An empty or whitespace-only term matches every non-null string, so clearing the search
        // restores all tool groups in full.
        var term = value.Trim();
        bool Match(string? text) => text is not null && text.Contains(term, StringComparison.OrdinalIgnoreCase);
        HomeGroups.Clear();
        foreach (var group in _toolGroups)
        {
            // A matching group title keeps the whole group; otherwise an item is kept if its
            // title, description or summary matches.
            if (Match(group.Title))
            {
                HomeGroups.Add(group);
                continue;
            }

            var items = group.Items.Where(item => Match(item.Title) || Match(item.Description) || Match(item.Summary)).ToArray();
            if (items.Length > 0)
            {
                // A new group holding only the matching items is created, leaving _toolGroups
                // untouched; groups with no matches are omitted.
                HomeGroups.Add(new NavigationGroup(group.Title, items));
            }
        }
    }
}
