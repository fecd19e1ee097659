/*
 * Declares the settings store, which exposes its file path and the current PrismLoupeSettings and
 * supports loading, saving and resetting, plus a recent-files list with add and clear. Every async
 * method's cancellation token is optional.
 */
namespace PrismLoupe.Core.Settings;

public interface ISettingsService
{
    string SettingsPath { get; }
    PrismLoupeSettings Current { get; }
    Task<PrismLoupeSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(PrismLoupeSettings settings, CancellationToken cancellationToken = default);
    Task ResetAsync(CancellationToken cancellationToken = default);
}

public interface IRecentFileService
{
    IReadOnlyList<string> Items { get; }
    Task AddAsync(string path, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
