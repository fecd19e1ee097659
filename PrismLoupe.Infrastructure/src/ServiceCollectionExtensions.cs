/*
 * Registers the infrastructure services as singletons on a service collection and returns the same
 * collection so calls can be chained. Most services map an interface to a concrete type, while
 * settings and the task queue use factory lambdas because their constructors need values computed
 * at resolution time.
 */
using Microsoft.Extensions.DependencyInjection;
using PrismLoupe.Core.Compare;
using PrismLoupe.Core.IO;
using PrismLoupe.Core.Settings;
using PrismLoupe.Core.Tasks;
using PrismLoupe.Infrastructure.Compare;
using PrismLoupe.Infrastructure.IO;
using PrismLoupe.Infrastructure.Settings;
using PrismLoupe.Infrastructure.Tasks;

namespace PrismLoupe.Infrastructure;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddPrismLoupeInfrastructure(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddSingleton<IFrameReader, RandomAccessFrameReader>();
        services.AddSingleton<IChecksumService, ChecksumService>();
        services.AddSingleton<IFrameExporter, FrameExporter>();
        services.AddSingleton<ITextCompareService, TextCompareService>();
        services.AddSingleton<IHexCompareService, HexCompareService>();
        // The settings file path is built from the application base directory, giving
        // base/config/settings.json.
        services.AddSingleton<ISettingsService>(_ => new JsonSettingsService(Path.Combine(AppContext.BaseDirectory, "config", "settings.json")));
        services.AddSingleton<IRecentFileService, RecentFileService>();
        // The worker count is read from the current settings only once, when the queue singleton
        // is first resolved; later settings changes do not resize it, and TaskQueue clamps the
        // value to 1 through 8.
        services.AddSingleton<ITaskQueue>(provider => new TaskQueue(provider.GetRequiredService<ISettingsService>().Current.GeneralValue.MaxConcurrentTasks));
        return services;
    }
}
