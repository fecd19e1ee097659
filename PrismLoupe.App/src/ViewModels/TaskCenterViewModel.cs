/*
 * Keeps a bindable copy of the task queue's list, offers cancel, retry and remove for the selected
 * task, and shows that task's log. Queue change events are folded into at most one pending refresh
 * on the UI dispatcher. Each refresh re-syncs the list, keeps the selection if that task is still
 * listed, and re-checks the commands and the detail log.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrismLoupe.Core.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PrismLoupe.App.ViewModels;

public sealed partial class TaskCenterViewModel : ObservableObject
{
    private readonly ITaskQueue _queue; private int _refreshPending;
    public ObservableCollection<AppTaskRecord> Tasks { get; } = new();
    [ObservableProperty] private AppTaskRecord? _selectedTask;
    [ObservableProperty] private string _detailLog = "选择任务查看详细日志。";
    [ObservableProperty] private string _currentLogPath = string.Empty;
    [ObservableProperty] private string _actionStatus = string.Empty;

    public TaskCenterViewModel(ITaskQueue queue)
    {
        _queue = queue;
        _queue.Changed += QueueChanged;
        Refresh();
        RefreshLogPath();
    }

    private bool CanCancel() { var status = SelectedTask?.Status; return status is AppTaskStatus.Queued or AppTaskStatus.Running; }
    private bool CanRetry() { var status = SelectedTask?.Status; return status is AppTaskStatus.Failed or AppTaskStatus.Canceled; }
    /// <summary>
    /// Removal is allowed only for completed, failed or cancelled tasks.
    /// </summary>
    private bool CanRemove() => CanRetry() || SelectedTask?.Status == AppTaskStatus.Succeeded;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() { if (SelectedTask is not null) _queue.Cancel(SelectedTask.Id); }
    [RelayCommand(CanExecute = nameof(CanRetry))]
    private void Retry() { if (SelectedTask is not null) _queue.Retry(SelectedTask.Id); }
    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void Remove() { if (SelectedTask is not null && _queue.Remove(SelectedTask.Id)) SelectedTask = null; }

    [RelayCommand]
    private void CopyLogPath()
    {
        RefreshLogPath();
        if (string.IsNullOrWhiteSpace(CurrentLogPath)) { ActionStatus = "当前还没有日志文件。"; return; }
        Clipboard.SetText(CurrentLogPath);
        ActionStatus = "日志路径已复制。";
    }

    private void QueueChanged(object? sender, EventArgs e)
    {
        // Skips when there is no application or a refresh is already queued, so a burst of ten
        // changes yields one refresh.
        if (Application.Current is not { } app || Interlocked.Exchange(ref _refreshPending, 1) != 0) return;
        // The flag is cleared before Refresh reads the queue, so a change made during the refresh
        // queues another one.
        _ = app.Dispatcher.InvokeAsync(() => { Interlocked.Exchange(ref _refreshPending, 0); Refresh(); }, DispatcherPriority.Background);
    }

    private void Refresh()
    {
        var current = _queue.Tasks;
        // Rebuilds only when the lists differ, because clearing resets every bound view.
        if (!Tasks.SequenceEqual(current))
        {
            var selected = SelectedTask;
            Tasks.Clear();
            foreach (var task in current) Tasks.Add(task);
            SelectedTask = selected is not null && Tasks.Contains(selected) ? selected : null;
        }
        // Runs even when the list is unchanged, so the commands and the log follow the selected
        // task.
        OnSelectedTaskChanged(SelectedTask);
    }

    private void RefreshLogPath()
    {
        var directory = Path.Combine(AppContext.BaseDirectory, "logs");
        // Takes the most recently written prismloupe-*.log; with no such file or no logs folder,
        // it uses the folder path.
        CurrentLogPath = Directory.Exists(directory)
            ? Directory.GetFiles(directory, "prismloupe-*.log")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault() ?? directory
            : directory;
    }

    partial void OnSelectedTaskChanged(AppTaskRecord? value)
    {
        CancelCommand.NotifyCanExecuteChanged(); RetryCommand.NotifyCanExecuteChanged(); RemoveCommand.NotifyCanExecuteChanged();
        // Joins the log lines and the error under a lock on Log, dropping empty entries: lines "a"
        // and "b" with no error give two lines.
        if (value is null) DetailLog = "选择任务查看详细日志。";
        else lock (value.Log) DetailLog = string.Join(Environment.NewLine, value.Log.Append(value.Error ?? string.Empty).Where(x => x.Length > 0));
    }
}
