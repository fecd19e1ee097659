/*
 * Holds the state of one background job and carries its progress back. AppTaskRecord keeps fixed
 * identity fields and raises PropertyChanged only when Status, Progress or Message take a new
 * value, while Log is an observable list of lines. AppTaskContext wraps two callbacks and clamps
 * each reported fraction before forwarding it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace PrismLoupe.Core.Tasks;

public sealed class AppTaskRecord : INotifyPropertyChanged
{
    public AppTaskRecord(Guid id, string name, string outputPath)
    {
        Id = id;
        Name = name;
        OutputPath = outputPath;
        // Local time with offset, taken once at construction.
        CreatedAt = DateTimeOffset.Now;
    }

    public Guid Id { get; }
    public string Name { get; }
    public string OutputPath { get; }
    public DateTimeOffset CreatedAt { get; }
    /// <summary>
    /// Unlike Status, Progress and Message, these setters and those of Attempt and Error raise no
    /// PropertyChanged.
    /// </summary>
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public ObservableCollection<string> Log { get; } = [];
    public int Attempt { get; set; } = 1;
    public AppTaskStatus Status
    {
        get;
        // The equality check suppresses events for repeated values, and CallerMemberName supplies
        // "Status" as the changed property name.
        set { if (field == value) return; field = value; Changed(); }
    }
    public double Progress
    {
        get;
        // Doubles are compared exactly, so any tiny difference raises an event.
        set { if (field == value) return; field = value; Changed(); }
    }
    public string Message 
    { 
        get;
        set { if (field == value) return; field = value; Changed(); } 
    } = "等待执行";
    public string? Error { get; set; }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class AppTaskContext(Action<double, string?> progress, Action<string> log)
{
    /// <summary>
    /// For example, Report(1.4) forwards 1 and Report(-0.2) forwards 0, but a NaN fraction passes
    /// through unchanged.
    /// </summary>
    public void Report(double fraction, string? message = null) => progress(Math.Clamp(fraction, 0, 1), message);
    public void Log(string message) => log(message);
}
