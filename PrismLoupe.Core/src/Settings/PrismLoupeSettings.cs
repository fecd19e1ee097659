/*
 * Stores user settings as a record whose sections may be null; each Value property substitutes a
 * fixed default section when its section is null, so readers never see null.
 */
namespace PrismLoupe.Core.Settings;

public sealed record PrismLoupeSettings(
    int SchemaVersion = 2,
    GeneralSettings? General = null,
    ViewerSettings? Viewer = null,
    ProcessingSettings? Processing = null,
    ResourceSettings? Resources = null,
    AdvancedSettings? Advanced = null,
    IReadOnlyList<string>? RecentFiles = null,
    bool CheckUpdatesOnStartup = false)
{
    /// <summary>
    /// When General is null, a new default instance is built on every read rather than cached.
    /// </summary>
    public GeneralSettings GeneralValue => General ?? new GeneralSettings();

    public ViewerSettings ViewerValue => Viewer ?? new ViewerSettings();

    public ProcessingSettings ProcessingValue => Processing ?? new ProcessingSettings();

    public ResourceSettings ResourcesValue => Resources ?? new ResourceSettings();

    public AdvancedSettings AdvancedValue => Advanced ?? new AdvancedSettings();

    public IReadOnlyList<string> RecentFilesValue => RecentFiles ?? Array.Empty<string>();
}
