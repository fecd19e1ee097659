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
    public GeneralSettings GeneralValue => General ?? new GeneralSettings("zh-CN", 12, 2, "Light", "Auto");

    public ViewerSettings ViewerValue => Viewer ?? new ViewerSettings(5, false, "BT.709 Limited");

    public ProcessingSettings ProcessingValue => Processing ?? new ProcessingSettings(true, 4, false, false);

    public ResourceSettings ResourcesValue => Resources ?? new ResourceSettings("assets/scenes", "assets/default/default_3840x2160_u8c1.raw");

    public AdvancedSettings AdvancedValue => Advanced ?? new AdvancedSettings("Information", 10, 7);

    public IReadOnlyList<string> RecentFilesValue => RecentFiles ?? Array.Empty<string>();
}
