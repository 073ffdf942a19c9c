namespace CyvaRio.Infra.TaskAbstraction;

/// <summary>
/// A background loop that runs until it is disposed or the application stops.
/// </summary>
public sealed class StoppableTask : IDisposable
{
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly Task _task;
    private int _disposed;

    public StoppableTask(Func<CancellationToken, ValueTask> taskBuilder, CancellationToken applicationStopping, ILogger logger)
    {
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(applicationStopping);
        var cancellationToken = _cancellationTokenSource.Token;

        _task = Task.Run(async () =>
        {
            try
            {
                await taskBuilder(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception e)
            {
                logger.LogError(e, "Stoppable task failed");
            }
        });
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;

        _cancellationTokenSource.Cancel();
        // The loop may still be reading the token, so the source is released once it has ended.
        _task.ContinueWith(_ => _cancellationTokenSource.Dispose(), TaskScheduler.Default);
    }
}
