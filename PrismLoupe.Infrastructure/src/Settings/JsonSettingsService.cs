/*
 * Keeps one settings object in memory and mirrors it to a JSON file. Defaults, loads, saves and
 * resets all pass through Normalize before reaching Current, which raises older schemas to version
 * 2 and prunes the recent-files list. Saving writes a sibling .tmp file and then moves it over the
 * target. A load that fails to read or parse renames the file aside and falls back to defaults.
 * RecentFileService keeps no list of its own: it reads and rewrites the list through the settings
 * service's Current and SaveAsync.
 */
using System.Text.Json;
using PrismLoupe.Core.Settings;

namespace PrismLoupe.Infrastructure.Settings;

public sealed class JsonSettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public JsonSettingsService(string settingsPath)
    {
        SettingsPath = Path.GetFullPath(settingsPath);
    }

    public string SettingsPath { get; }

    /// <summary>
    /// Starts as normalized defaults, so callers that read Current before LoadAsync still see
    /// schema 2.
    /// </summary>
    public PrismLoupeSettings Current { get; private set; } = Normalize(new());

    public async Task<PrismLoupeSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(SettingsPath))
        {
            // A missing file is not an error: whatever Current already holds is returned and
            // nothing is written.
            return Current;
        }

        try
        {
            await using var stream = new FileStream(
                SettingsPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            var loaded = await JsonSerializer
                .DeserializeAsync<PrismLoupeSettings>(stream, JsonOptions, cancellationToken);
            Current = Normalize(loaded ?? new());
            return Current;
        }
        catch (Exception exception)
            when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // The timestamp has one-second resolution, and the move below overwrites, so two
            // failures in the same second leave a single backup.
            var backupPath =
                SettingsPath + $".corrupt-{DateTime.Now:yyyyMMddHHmmss}.bak";
            try
            {
                File.Move(SettingsPath, backupPath, true);
            }
            catch (Exception moveException)
                when (moveException is IOException or UnauthorizedAccessException)
            {
            }

            Current = Normalize(new());
            return Current;
        }
    }

    public async Task SaveAsync(
        PrismLoupeSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Current changes before any disk work, so if the write below throws, memory holds the new
        // settings while the file keeps the old ones.
        Current = Normalize(settings);
        var directory = Path.GetDirectoryName(SettingsPath);
        if (directory is not null)
        {
            Directory.CreateDirectory(directory);
        }

        var temporaryPath = SettingsPath + ".tmp";
        await using (var stream = new FileStream(
                         temporaryPath,
                         FileMode.Create,
                         FileAccess.Write,
                         FileShare.None))
        {
            await JsonSerializer
                .SerializeAsync(stream, Current, JsonOptions, cancellationToken);
        }

        // The target is replaced only after the .tmp stream has closed, so a failed serialization
        // leaves the old settings file in place.
        File.Move(temporaryPath, SettingsPath, true);
    }

    public Task ResetAsync(CancellationToken cancellationToken = default) =>
        SaveAsync(new(), cancellationToken);

    /// <summary>
    /// Below schema 2, ShowHistogram and OverwriteExisting are forced off; version 2 and above keep
    /// their values. Recent files drop missing paths, then case-insensitive duplicates (keeping the
    /// first), then anything past MaxRecentFiles: with a limit of 2 and every file present, [A, a,
    /// B, C] becomes [A, B].
    /// </summary>
    private static PrismLoupeSettings Normalize(PrismLoupeSettings value)
    {
        var viewer = value.SchemaVersion < 2
            ? value.ViewerValue with { ShowHistogram = false }
            : value.ViewerValue;
        var processing = value.SchemaVersion < 2
            ? value.ProcessingValue with { OverwriteExisting = false }
            : value.ProcessingValue;
        return value with
        {
            SchemaVersion = 2,
            General = value.GeneralValue,
            Viewer = viewer,
            Processing = processing,
            Resources = value.ResourcesValue,
            Advanced = value.AdvancedValue,
            RecentFiles = value.RecentFilesValue
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(value.GeneralValue.MaxRecentFiles)
                .ToArray()
        };
    }
}

public sealed class RecentFileService : IRecentFileService
{
    private readonly ISettingsService _settings;

    public RecentFileService(ISettingsService settings) => _settings = settings;

    public IReadOnlyList<string> Items => _settings.Current.RecentFilesValue;

    /// <summary>
    /// Moves the path to the front: [B, A, C] plus a gives [a, B, C], because the old A is removed
    /// case-insensitively. A path that does not exist is ignored and nothing is saved.
    /// </summary>
    public async Task AddAsync(string path, CancellationToken cancellationToken = default)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full))
        {
            return;
        }

        var items = new[] { full }
            .Concat(Items.Where(p => !StringComparer.OrdinalIgnoreCase.Equals(p, full)))
            .ToArray();
        // SaveAsync normalizes again, so entries whose files have since vanished are dropped here
        // as well.
        await _settings.SaveAsync(_settings.Current with
        {
            RecentFiles = items.Take(_settings.Current.GeneralValue.MaxRecentFiles).ToArray()
        }, cancellationToken);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default) =>
        _settings.SaveAsync(_settings.Current with
        {
            RecentFiles = Array.Empty<string>()
        }, cancellationToken);
}
