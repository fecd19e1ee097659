/*
 * Runs an operation as a queue job and lets the caller await it through a TaskCompletionSource.
 * The source is completed from inside the job, or cancelled when the queue marks the record
 * cancelled. Caller cancellation becomes a queue cancel, and progress is throttled.
 */
using PrismLoupe.Core.Operations;
using PrismLoupe.Core.Tasks;

namespace PrismLoupe.App.Services;

public sealed class AppTaskRunner : IAppTaskRunner
{
    readonly ITaskQueue _queue;
    public AppTaskRunner(ITaskQueue queue) => _queue = queue;
    public async Task<T> RunAsync<T>(string name, string? outputPath,
        Func<IProgress<OperationProgress>, CancellationToken, Task<T>> operation,
        IProgress<OperationProgress>? uiProgress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Asynchronous continuations keep the awaiting caller from resuming inline on the queue
        // worker inside TrySetResult.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var record = _queue.Enqueue(name, async (context, queuedToken) =>
        {
            // If the job was cancelled before it started, UI progress is dropped.
            var progress = new TaskProgress(context, completion.Task.IsCompleted ? null : uiProgress);
            try
            {
                var result = await operation(progress, queuedToken).ConfigureAwait(false);
                completion.TrySetResult(result);
            }
            catch (OperationCanceledException) when (queuedToken.IsCancellationRequested)
            {
                // Only cancellation by the queue's token yields a cancelled task; other
                // OperationCanceledExceptions fault it. Rethrowing lets the queue record the
                // outcome.
                completion.TrySetCanceled(queuedToken);
                throw;
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
                throw;
            }
        }, outputPath);
        // Covers records cancelled before their job runs. Calling the handler once straight away
        // catches a change made before subscribing.
        EventHandler changed = (_, _) =>
        {
            if (record.Status == AppTaskStatus.Canceled) completion.TrySetCanceled();
        };
        _queue.Changed += changed;
        changed(null, EventArgs.Empty);
        using var registration = cancellationToken.Register(() => _queue.Cancel(record.Id));
        try { return await completion.Task.ConfigureAwait(false); }
        finally { _queue.Changed -= changed; }
    }

    sealed class TaskProgress : IProgress<OperationProgress>
    {
        readonly AppTaskContext _context;
        readonly IProgress<OperationProgress>? _ui;
        long _nextUpdate;
        public TaskProgress(AppTaskContext context, IProgress<OperationProgress>? ui) { _context = context; _ui = ui; }
        public void Report(OperationProgress progress)
        {
            var now = Environment.TickCount64;
            // At most one report per 50 ms passes, but a final report (Fraction of 1 or more)
            // always does. For example, reports at 0, 20 and 60 ms pass at 0 and 60.
            if (now < _nextUpdate && progress.Fraction < 1) return;
            _nextUpdate = now + 50;
            _context.Report(progress.Fraction, progress.Stage);
            _ui?.Report(progress);
        }
    }
}
