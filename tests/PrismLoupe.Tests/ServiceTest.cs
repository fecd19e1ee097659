/*
 * Gives each test instance its own service container and temporary folder. The constructor
 * registers the infrastructure services and the processing services as singletons and points the
 * settings file into the folder. Dispose tears down the container and then the folder. The helpers
 * write byte files into the folder and turn them into FileSource values through the layout
 * calculator, so tests always work with real files on disk.
 */
using Microsoft.Extensions.DependencyInjection;
using PrismLoupe.Core.Analysis;
using PrismLoupe.Core.Generation;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;
using PrismLoupe.Core.Settings;
using PrismLoupe.Infrastructure;
using PrismLoupe.Infrastructure.Settings;
using PrismLoupe.Processing.Analysis;
using PrismLoupe.Processing.Arithmetic;
using PrismLoupe.Processing.Generation;
using PrismLoupe.Processing.Pipeline;

namespace PrismLoupe.Tests;

/// <summary>
/// Builds the services as the app's start does, with the settings file in a temporary folder.
/// </summary>
public abstract class ServiceTest : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own uniquely named folder
    /// and reused names such as gray.raw never collide.
    /// </summary>
    protected readonly string Folder = Directory.CreateTempSubdirectory("prismloupe-").FullName;
    private readonly ServiceProvider _services;

    protected ServiceTest()
    {
        var services = new ServiceCollection().AddPrismLoupeInfrastructure();
        // This registration comes after AddPrismLoupeInfrastructure, so it is the last
        // ISettingsService registration, which GetRequiredService resolves.
        services.AddSingleton<ISettingsService>(new JsonSettingsService(Path.Combine(Folder, "config", "settings.json")));
        services.AddSingleton<IFrameLayoutCalculator, FrameLayoutCalculator>();
        services.AddSingleton<IPreviewRenderer, PreviewRenderer>();
        services.AddSingleton<IFileTransformService, FileTransformService>();
        services.AddSingleton<IImageMathFileService, ImageMathFileService>();
        services.AddSingleton<IFileGenerationService, FileGenerationService>();
        services.AddSingleton<IHistogramService, HistogramService>();
        _services = services.BuildServiceProvider();
    }

    protected T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public void Dispose()
    {
        // The provider is disposed before the folder is deleted, so singletons let go of any files
        // there first. DisposeAsync, waited on synchronously, also handles services that implement
        // only IAsyncDisposable, which synchronous Dispose would reject.
        _services.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Directory.Delete(Folder, true);
    }

    protected string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// The layout calculator works out the frame layout from the file's actual length on disk
    /// together with the spec.
    /// </summary>
    protected FileSource Source(string path, ImageSpec spec) =>
        Get<IFrameLayoutCalculator>().CalculateFileSource(path, new FileInfo(path).Length, spec);

    /// <summary>
    /// Storage and effective bit depth are set to the same value: 8 by default, and tests pass 16
    /// for 16-bit formats.
    /// </summary>
    protected static ImageSpec Spec(PixelFormatId format, int width, int height, int bits = 8) =>
        new() { Width = width, Height = height, PixelFormat = format, EffectiveBitDepth = bits, StorageBitDepth = bits };
}
