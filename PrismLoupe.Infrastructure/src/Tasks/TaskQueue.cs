/*
 * Runs submitted async operations on a fixed set of worker loops that read from a shared unbounded
 * channel. Enqueue and Retry write Work items to the channel, and each worker moves a record from
 * Queued to Running, runs its operation with a per-item linked cancellation token, then marks it
 * Succeeded, Failed or Canceled. The id maps, the task list and status changes are guarded by
 * _gate, and Changed is raised after the lock is released. Stale channel entries from cancelled or
 * retried tasks stay in the channel and are skipped by workers. DisposeAsync stops intake, cancels
 * queued work and waits for the workers.
 */
using System.Threading.Channels;
using PrismLoupe.Core.Tasks;

namespace PrismLoupe.Infrastructure.Tasks;

public sealed class TaskQueue : ITaskQueue
{
    private readonly Channel<Work> _channel = Channel.CreateUnbounded<Work>(new UnboundedChannelOptions { SingleWriter = false, SingleReader = false });
    /// <summary>
    /// Maps each id to its current Work; Retry replaces the entry so that older channel items can
    /// be recognised as stale.
    /// </summary>
    private readonly Dictionary<Guid, Work> _work = [];
    /// <summary>
    /// Holds a source only while its task is Running, so Cancel can signal the operation.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _cancellations = [];
    /// <summary>
    /// Newest first, because Enqueue inserts at index 0.
    /// </summary>
    private readonly List<AppTaskRecord> _tasks = [];
    private readonly object _gate = new();
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task[] _workers;

    /// <summary>
    /// The workers start here, one per clamped count; for example 0 gives 1 worker and 20 gives 8.
    /// </summary>
    public TaskQueue(int workerCount = 2) => _workers = Enumerable.Range(0, Math.Clamp(workerCount, 1, 8)).Select(_ => WorkerAsync()).ToArray();

    /// <summary>
    /// Returns a copy of the list taken under the lock, but the records in it are the same live,
    /// mutable objects.
    /// </summary>
    public IReadOnlyList<AppTaskRecord> Tasks { get { lock (_gate) return _tasks.ToArray(); } }

    public event EventHandler? Changed;

    public AppTaskRecord Enqueue(string name, Func<AppTaskContext, CancellationToken, Task> operation, string? outputPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(operation);
        var record = new AppTaskRecord(Guid.NewGuid(), name, outputPath);
        var work = new Work(record, operation);
        lock (_gate)
        {
            // The write happens inside the lock so it cannot interleave with DisposeAsync
            // completing the writer; after disposal it fails and throws.
            if (!_channel.Writer.TryWrite(work))
                throw new InvalidOperationException("任务队列已关闭。");
            _work[record.Id] = work;
            _tasks.Insert(0, record);
            AddLog(record, "任务已进入队列。");
        }
        RaiseChanged();
        return record;
    }

    public bool Cancel(Guid id)
    {
        CancellationTokenSource? cancellation = null;
        lock (_gate)
        {
            if (!_work.TryGetValue(id, out var work)) return false;
            // A queued task is finished at once, and its channel item is later skipped because its
            // status is no longer Queued.
            if (work.Record.Status == AppTaskStatus.Queued) FinishCanceled(work.Record);
            else if (work.Record.Status == AppTaskStatus.Running)
            {
                cancellation = _cancellations[id];
                work.Record.Status = AppTaskStatus.CancelRequested;
                work.Record.Message = "正在取消";
                AddLog(work.Record, "已请求取消。");
            }
            else return false;
        }
        // The source is cancelled outside the lock because token callbacks run synchronously; the
        // worker may already have disposed it, hence the catch.
        try { cancellation?.Cancel(); } catch (ObjectDisposedException) { }
        RaiseChanged();
        return true;
    }

    public bool Retry(Guid id)
    {
        lock (_gate)
        {
            if (!_work.TryGetValue(id, out var work) || work.Record.Status is not (AppTaskStatus.Failed or AppTaskStatus.Canceled)) return false;
            // A new Work instance is needed because a cancelled queued task's old item may still
            // be in the channel; with A cancelled while queued (W1) then retried (W2), a worker
            // reading W1 sees that _work holds W2 and skips it.
            var retry = new Work(work.Record, work.Operation);
            if (!_channel.Writer.TryWrite(retry)) return false;
            _work[id] = retry;
            var task = work.Record;
            task.Progress = 0;
            task.Error = null;
            task.FinishedAt = null;
            task.StartedAt = null;
            task.Message = "等待执行";
            task.Attempt++;
            AddLog(task, $"第 {task.Attempt} 次执行已排队。");
            task.Status = AppTaskStatus.Queued;
        }
        RaiseChanged();
        return true;
    }

    public bool Remove(Guid id)
    {
        lock (_gate)
        {
            // Only terminal tasks can be removed, and any leftover channel item is then skipped
            // because the id is gone.
            if (!_work.TryGetValue(id, out var work) || !IsTerminal(work.Record.Status)) return false;
            _work.Remove(id);
            _tasks.Remove(work.Record);
        }
        RaiseChanged();
        return true;
    }

    private async Task WorkerAsync()
    {
        // Shutdown ends ReadAllAsync with an OperationCanceledException, which the catch below
        // absorbs so workers complete normally.
        try
        {
            await foreach (var work in _channel.Reader.ReadAllAsync(_shutdown.Token).ConfigureAwait(false))
            {
                var record = work.Record;
                // Linked to shutdown so either Cancel or disposal stops the operation; the using
                // also disposes it when the item is skipped.
                using var workCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
                lock (_gate)
                {
                    // ReferenceEquals is used because record value equality would treat a retry
                    // Work as equal to the stale one.
                    if (record.Status != AppTaskStatus.Queued || !_work.TryGetValue(record.Id, out var current) || !ReferenceEquals(current, work)) continue;
                    _cancellations[record.Id] = workCancellation;
                    record.Status = AppTaskStatus.Running;
                    record.StartedAt = DateTimeOffset.Now;
                    record.Message = "正在执行";
                    AddLog(record, "任务开始。");
                }
                RaiseChanged();
                // The first callback stores progress and an optional message, and the second
                // appends a log line; both run on the operation's thread without taking _gate.
                var context = new AppTaskContext((p, m) =>
                {
                    record.Progress = p;
                    if (m is not null) record.Message = m;
                    RaiseChanged();
                }, m =>
                {
                    AddLog(record, m);
                    RaiseChanged();
                });
                Exception? failure = null;
                // Exceptions are captured so that one failing operation does not end the worker
                // loop.
                try { await work.Operation(context, workCancellation.Token).ConfigureAwait(false); }
                catch (Exception exception) { failure = exception; }
                lock (_gate)
                {
                    _cancellations.Remove(record.Id);
                    record.FinishedAt = DateTimeOffset.Now;
                    // A cancellation counts as Canceled only when this item's token was signalled;
                    // an OperationCanceledException from any other cause is recorded as Failed.
                    if (failure is OperationCanceledException && workCancellation.IsCancellationRequested) FinishCanceled(record);
                    else if (failure is not null)
                    {
                        record.Message = "执行失败";
                        record.Error = failure.ToString();
                        AddLog(record, "失败：" + failure.Message);
                        record.Status = AppTaskStatus.Failed;
                    }
                    else
                    {
                        // Progress is set to 1 on success, the counterpart of Retry resetting it
                        // to 0.
                        record.Progress = 1;
                        record.Message = "已完成";
                        AddLog(record, "任务成功完成。");
                        record.Status = AppTaskStatus.Succeeded;
                    }
                }
                RaiseChanged();
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
    }

    private static bool IsTerminal(AppTaskStatus status) => status is AppTaskStatus.Succeeded or AppTaskStatus.Failed or AppTaskStatus.Canceled;
    private static void AddLog(AppTaskRecord record, string text)
    {
        // The log has its own lock because the log callback adds to it outside _gate.
        lock (record.Log) record.Log.Add($"[{DateTime.Now:HH:mm:ss}] {text}");
    }
    private static void FinishCanceled(AppTaskRecord record)
    {
        record.Status = AppTaskStatus.Canceled;
        record.Message = "已取消";
        record.FinishedAt = DateTimeOffset.Now;
        AddLog(record, "任务已取消。");
    }
    /// <summary>
    /// Handlers run on whichever thread made the change, including worker threads.
    /// </summary>
    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    public async ValueTask DisposeAsync()
    {
        // Completing the writer and cancelling queued tasks in one locked step means no Enqueue or
        // Retry can slip in between.
        lock (_gate)
        {
            _channel.Writer.TryComplete();
            foreach (var task in _tasks.Where(t => t.Status == AppTaskStatus.Queued)) FinishCanceled(task);
        }
        // This cancels the running operations' linked tokens and ends each worker's read loop.
        _shutdown.Cancel();
        RaiseChanged();
        await Task.WhenAll(_workers).ConfigureAwait(false);
        _shutdown.Dispose();
    }

    private sealed record Work(AppTaskRecord Record, Func<AppTaskContext, CancellationToken, Task> Operation);
}
