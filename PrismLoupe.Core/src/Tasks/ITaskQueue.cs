/*
 * Declares the background task queue. Tasks are enqueued by name with an async operation and an
 * optional output path, tracked by Guid through AppTaskStatus, and reported through the Changed
 * event.
 */
namespace PrismLoupe.Core.Tasks;

public enum AppTaskStatus
{
    Queued,
    Running,
    CancelRequested,
    Canceled,
    Succeeded,
    Failed
}

public interface ITaskQueue : IAsyncDisposable
{
    IReadOnlyList<AppTaskRecord> Tasks { get; }
    event EventHandler? Changed;

    AppTaskRecord Enqueue(
        string name,
        Func<AppTaskContext, CancellationToken, Task> operation,
        string? outputPath = null);

    bool Cancel(Guid id);
    bool Retry(Guid id);
    bool Remove(Guid id);
}
