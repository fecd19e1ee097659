/*
 * Checks the settings file, the recent-file list and the background task queue through the
 * per-test container. The settings test round-trips values through a second JsonSettingsService on
 * the same path and then corrupts the file. The queue tests poll task records until they reach an
 * expected status, since the work runs asynchronously after Enqueue returns.
 */
using PrismLoupe.Core.Settings;
using PrismLoupe.Core.Tasks;

namespace PrismLoupe.Tests;

public sealed class SettingsAndTaskTests : ServiceTest
{
    [Fact]
    public async Task SettingsSaveLoadAndFallBackFromACorruptFile()
    {
        // The service is cast to the concrete class to reach SettingsPath.
        var service = (PrismLoupe.Infrastructure.Settings.JsonSettingsService)Get<ISettingsService>();
        var saved = new PrismLoupeSettings(General: new GeneralSettings("en-US", 5, 3, "Dark", "Auto"), CheckUpdatesOnStartup: true);
        await service.SaveAsync(saved);
        // A fresh instance on the same path shows the values came from the file rather than from
        // the saving instance.
        var loaded = await new PrismLoupe.Infrastructure.Settings.JsonSettingsService(service.SettingsPath).LoadAsync();
        Assert.Equal(("Dark", 3, true), (loaded.GeneralValue.Theme, loaded.GeneralValue.MaxConcurrentTasks, loaded.CheckUpdatesOnStartup));

        // Once the file can't be parsed, LoadAsync returns defaults (theme Light) and leaves a
        // *.corrupt-*.bak copy beside the settings file.
        File.WriteAllText(service.SettingsPath, "{ not json");
        var reset = await service.LoadAsync();
        Assert.Equal("Light", reset.GeneralValue.Theme);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(service.SettingsPath)!, "*.corrupt-*.bak"));
    }

    [Fact]
    public async Task RecentFilesPutTheNewestFirstAndIgnoreMissingPaths()
    {
        var recent = Get<IRecentFileService>();
        var a = Write("a.raw", [1]);
        var b = Write("b.raw", [2]);
        await recent.AddAsync(a);
        await recent.AddAsync(b);
        Assert.Equal([b, a], recent.Items);
        // Re-adding a moves it to the front without duplicating it, and a path that doesn't exist
        // is not added.
        await recent.AddAsync(a);
        await recent.AddAsync(Path.Combine(Folder, "missing.raw"));
        Assert.Equal([a, b], recent.Items);
        await recent.ClearAsync();
        Assert.Empty(recent.Items);
    }

    private static async Task WaitForAsync(AppTaskRecord record, AppTaskStatus status)
    {
        // Polls every 10 ms for up to 500 tries, roughly five seconds. The final assert then
        // reports the actual status if the wait ran out.
        for (var i = 0; i < 500 && record.Status != status; i++) await Task.Delay(10);
        Assert.Equal(status, record.Status);
    }

    [Fact]
    public async Task TaskQueueRunsCancelsAndRetriesWork()
    {
        var queue = Get<ITaskQueue>();
        var done = queue.Enqueue("done", (context, token) => { context.Report(0.5, "half"); return Task.CompletedTask; });
        await WaitForAsync(done, AppTaskStatus.Succeeded);
        // The 0.5 reported during the work ends at 1 once the task succeeds.
        Assert.Equal(1, done.Progress);

        var started = new TaskCompletionSource();
        // The infinite delay ends only through the token, and awaiting started ensures the work is
        // running before Cancel is called.
        var running = queue.Enqueue("wait", async (_, token) => { started.TrySetResult(); await Task.Delay(Timeout.Infinite, token); });
        await started.Task;
        Assert.True(queue.Cancel(running.Id));
        await WaitForAsync(running, AppTaskStatus.Canceled);
        // A second Cancel on a task that is already canceled returns false.
        Assert.False(queue.Cancel(running.Id));

        // The queue records the thrown exception as Failed and keeps its message in Error.
        var failing = queue.Enqueue("fail", (_, _) => throw new InvalidOperationException("boom"));
        await WaitForAsync(failing, AppTaskStatus.Failed);
        Assert.Contains("boom", failing.Error);
        // Retry runs the same throwing work again, so it fails a second time, now with Attempt at
        // 2.
        Assert.True(queue.Retry(failing.Id));
        await WaitForAsync(failing, AppTaskStatus.Failed);
        Assert.Equal(2, failing.Attempt);
        Assert.True(queue.Remove(failing.Id));
    }
}
