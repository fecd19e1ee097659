/*
 * Describes the side navigation as titled groups of items, each with a key, texts and an
 * observable active flag. The key alone picks the item's icon glyph, so items that share a key
 * share an icon.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;


namespace PrismLoupe.App.ViewModels;

public sealed record NavigationGroup(string Title, IEnumerable<NavigationItem> Source)
{
    /// <summary>
    /// Copies Source once at construction, so later changes to Source never reach Items.
    /// </summary>
    public ObservableCollection<NavigationItem> Items { get; } = new(Source);
}

public sealed partial class NavigationItem(string key, string title, string description, string? summary = null) : ObservableObject
{
    public string Key => key;
    public string Title => title;
    public string Description => description;
    public string Summary => summary ?? description;
    /// <summary>
    /// Any other key, including a different casing of these exact strings, falls back to the
    /// default glyph.
    /// </summary>
    public string Icon => Key switch
    {
        "generate" => "\uE710",
        "convert" => "\uE8AB",
        "split" => "\uE8C6",
        "histogram" => "\uE9D2",
        "resize" => "\uE740",
        "viewer" => "\uEB9F",
        "endian" => "\uE8BA",
        "mean" => "\uE91B",
        "arithmetic" => "\uE8EF",
        "increment" => "\uE8C8",
        "uv" => "\uE790",
        "shift" => "\uE9E9",
        "overlay" => "\uE81E",
        "imageCompare" => "\uE89F",
        "hexCompare" => "\uE943",
        "textCompare" => "\uE8A5",
        "tasks" => "\uE9D5",
        "settings" => "\uE713",
        "about" => "\uE946",
        _ => "\uE80F"
    };
    [ObservableProperty] private bool _active;
}
