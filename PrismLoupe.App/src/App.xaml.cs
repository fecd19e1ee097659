/*
 * Starts the program: builds the service container from the infrastructure registrations, the
 * processing services and the view models, applies the saved theme, sets up file logging from the
 * advanced settings, optionally checks for updates, and shows the main window. The container, and
 * with it the task queue, is disposed on exit.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PrismLoupe.App.Services;
using PrismLoupe.App.ViewModels;
using PrismLoupe.Core.Analysis;
using PrismLoupe.Core.Generation;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;
using PrismLoupe.Core.Settings;
using PrismLoupe.Infrastructure;
using PrismLoupe.Processing.Analysis;
using PrismLoupe.Processing.Arithmetic;
using PrismLoupe.Processing.Generation;
using PrismLoupe.Processing.Pipeline;
using Serilog;
using Serilog.Events;

namespace PrismLoupe.App;

public partial class App : Application
{
    private ServiceProvider? _services;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var services = new ServiceCollection().AddPrismLoupeInfrastructure();
        services.AddSingleton<IFrameLayoutCalculator, FrameLayoutCalculator>();
        services.AddSingleton<IPreviewRenderer, PreviewRenderer>();
        services.AddSingleton<IFileTransformService, FileTransformService>();
        services.AddSingleton<IImageMathFileService, ImageMathFileService>();
        services.AddSingleton<IFileGenerationService, FileGenerationService>();
        // The viewer wraps histogram, checksum and export services in the task-queue decorators itself.
        services.AddSingleton<IHistogramService, HistogramService>();
        services.AddSingleton<IAppTaskRunner, AppTaskRunner>();
        services.AddSingleton<GenerateFileViewModel>();
        services.AddSingleton<ViewerViewModel>();
        services.AddSingleton<OverlayViewModel>();
        services.AddSingleton<CompareViewModel>();
        services.AddSingleton<TaskCenterViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<AboutViewModel>();
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<MainWindow>();
        _services = services.BuildServiceProvider();

        // Loaded off the UI thread before anything reads it, including the queue's worker count.
        var settingsService = _services.GetRequiredService<ISettingsService>();
        var settings = Task.Run(() => settingsService.LoadAsync()).GetAwaiter().GetResult();
        ThemeManager.Apply(settings.GeneralValue.Theme, settings.GeneralValue.TextTone);
        var advanced = settings.AdvancedValue;
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(Enum.TryParse<LogEventLevel>(advanced.LogLevel, true, out var level) ? level : LogEventLevel.Information)
            .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "logs", "prismloupe-.log"), rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: advanced.LogFileSizeMiB * 1024L * 1024L, rollOnFileSizeLimit: true, retainedFileCountLimit: advanced.RetainedLogFiles)
            .CreateLogger();
        Log.Information("PrismLoupe started");

        var main = _services.GetRequiredService<MainWindow>();
        MainWindow = main;
        main.Show();
        if (settings.CheckUpdatesOnStartup)
            _services.GetRequiredService<AboutViewModel>().CheckUpdatesCommand.Execute(null);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The task queue is only asynchronously disposable, so the container is disposed the same way.
        _services?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
