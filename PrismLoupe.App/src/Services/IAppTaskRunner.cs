/*
 * Declares one way to run a named, cancellable async operation that reports progress and returns
 * its result.
 */
using PrismLoupe.Core.Operations;
namespace PrismLoupe.App.Services;
public interface IAppTaskRunner
{
    Task<T> RunAsync<T>(string name, string? outputPath, Func<IProgress<OperationProgress>, CancellationToken, Task<T>> operation, IProgress<OperationProgress>? uiProgress, CancellationToken cancellationToken);
}
