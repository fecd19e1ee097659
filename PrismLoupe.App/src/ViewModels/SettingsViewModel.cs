/*
 * Mirrors the stored settings in bindable properties, writes edits back through the settings
 * service and restores defaults. The constructor, save and reset all end in Apply, so afterwards
 * the properties hold what the service reports as current, including any clamping. Theme and text
 * tone edits reach the UI at once; the other edits wait for save.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrismLoupe.Core.Settings;
using Serilog.Events;

namespace PrismLoupe.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ISettingsService _service;
    /// <summary>
    /// Names of every LogEventLevel; Apply matches the stored level against this list.
    /// </summary>
    public IReadOnlyList<string> LogLevels { get; } = Enum.GetNames<LogEventLevel>();
    [ObservableProperty] private bool _showHistogram;
    [ObservableProperty] private bool _checkUpdatesOnStartup;
    [ObservableProperty] private bool _overwriteExisting;
    [ObservableProperty] private int _maxConcurrentTasks = 2;
    [ObservableProperty] private int _cacheFrames = 5;
    [ObservableProperty] private string _sceneDirectory = "assets/scenes";
    [ObservableProperty] private string _logLevel = "Information";
    [ObservableProperty] private string _theme = "Light";
    [ObservableProperty] private string _textTone = "Auto";
    [ObservableProperty] private string _status = "点击保存设置以保留更改。";
    public string SettingsPath => _service.SettingsPath;

    public SettingsViewModel(ISettingsService service)
    {
        _service = service;
        Apply(service.Current);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Copies the current record and replaces only the edited fields, so settings not shown
        // here are kept. Counts are clamped: a concurrency of 12 is saved as 8, and a cache of 0
        // frames as 1.
        var value = _service.Current with
        {
            CheckUpdatesOnStartup = CheckUpdatesOnStartup,
            General = _service.Current.GeneralValue with { MaxConcurrentTasks = Math.Clamp(MaxConcurrentTasks, 1, 8), Theme = Theme, TextTone = TextTone },
            Viewer = _service.Current.ViewerValue with { CacheFrames = Math.Clamp(CacheFrames, 1, 20), ShowHistogram = ShowHistogram },
            Processing = _service.Current.ProcessingValue with { OverwriteExisting = OverwriteExisting },
            Resources = _service.Current.ResourcesValue with { SceneDirectory = SceneDirectory },
            Advanced = _service.Current.AdvancedValue with { LogLevel = LogLevel }
        };
        await _service.SaveAsync(value);
        // Reloads from the service so the clamped values replace what was typed.
        Apply(_service.Current);
        Status = "已保存。并发数、场景目录和日志级别重启后生效。";
    }

    [RelayCommand]
    private async Task ResetAsync()
    {
        await _service.ResetAsync();
        Apply(_service.Current);
        Status = "已恢复默认设置。";
    }
    private void Apply(PrismLoupeSettings s)
    {
        CheckUpdatesOnStartup = s.CheckUpdatesOnStartup; MaxConcurrentTasks = s.GeneralValue.MaxConcurrentTasks;
        CacheFrames = s.ViewerValue.CacheFrames; ShowHistogram = s.ViewerValue.ShowHistogram; OverwriteExisting = s.ProcessingValue.OverwriteExisting;
        // The match ignores case, so a stored "debug" shows as "Debug"; a value matching no level
        // name shows as "Information".
        SceneDirectory = s.ResourcesValue.SceneDirectory; LogLevel = LogLevels.FirstOrDefault(l => string.Equals(l, s.AdvancedValue.LogLevel, StringComparison.OrdinalIgnoreCase)) ?? "Information";
        // Theme is set before tone, so changing both applies the new theme with the old tone
        // first, then again with the new tone.
        Theme = s.GeneralValue.Theme;
        TextTone = s.GeneralValue.TextTone;
    }

    partial void OnThemeChanged(string value) => PrismLoupe.App.Services.ThemeManager.Apply(value, TextTone);
    partial void OnTextToneChanged(string value) => PrismLoupe.App.Services.ThemeManager.Apply(Theme, value);
}
