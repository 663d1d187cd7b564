namespace BuildingBlocks.Core;

/// <summary>
/// Opens once the startup migrations have finished, whatever their outcome.
/// </summary>
public static class StartupGate
{
    private static readonly TaskCompletionSource _completed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static Task Completed => _completed.Task;

    public static void SignalCompleted() => _completed.TrySetResult();
}
