/*
 * Immutable records group settings by area, and every parameter has a default. A record built
 * without arguments therefore holds the full default configuration, and with-expressions produce
 * changed copies that compare by value.
 */
namespace PrismLoupe.Core.Settings;

public sealed record GeneralSettings(
    string Language = "zh-CN",
    int MaxRecentFiles = 12,
    int MaxConcurrentTasks = 2,
    string Theme = "Light",
    string TextTone = "Auto");

public sealed record ViewerSettings(
    int CacheFrames = 5,
    bool ShowHistogram = false,
    string DefaultMatrix = "BT.709 Limited");

public sealed record ProcessingSettings(
    bool AtomicOutput = true,
    int BufferMiB = 4,
    bool ConfirmOverwrite = false,
    bool OverwriteExisting = false);

public sealed record ResourceSettings(
    string SceneDirectory = "assets/scenes",
    string DefaultImage = "assets/default/default_3840x2160_u8c1.raw");

/// <summary>
/// No range checks exist here, so zero or negative sizes and counts are kept as given.
/// </summary>
public sealed record AdvancedSettings(
    string LogLevel = "Information",
    int LogFileSizeMiB = 10,
    int RetainedLogFiles = 7);
