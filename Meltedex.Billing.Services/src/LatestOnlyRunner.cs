/*
 * Runs jobs one after another while letting each new call cancel the job before it, so only the
 * newest call can report a usable result. Every call chains onto the previous task through the
 * shared `_tail`. `_version` records which call is the latest, and all three fields change
 * together under `_gate`.
 */
namespace Meltedex.Billing.Services;

public sealed class LatestOnlyRunner
{
    private readonly object _gate = new();
    private CancellationTokenSource? _current;
    private Task _tail = Task.CompletedTask;
    private int _version;

    public Task<(bool started, T result)> RunAsync<T>(Func<CancellationToken, T> work)
    {
        Task previous;
        CancellationTokenSource mine;
        int version;
        lock (_gate)
        {
            _current?.Cancel();
            mine = _current = new CancellationTokenSource();
            previous = _tail;
            version = ++_version;
            var task = Task.Run(async () =>
            {
                // Exceptions from the earlier job are swallowed, so a failed predecessor never
                // stops this one from running.
                try { await previous.ConfigureAwait(false); } catch { }
                // A newer call cancelled this job while it waited, so it returns `started` = false
                // without calling `work` at all.
                if (mine.IsCancellationRequested) return (false, default!);
                try
                {
                    var result = work(mine.Token);
                    // Example: after calls A then B, `_version` is 2, so A's result comes back
                    // flagged false. Exceptions from `work` other than cancellation fault the
                    // returned task.
                    return (version == Volatile.Read(ref _version) && !mine.IsCancellationRequested, result);
                }
                catch (OperationCanceledException) { return (false, default!); }
            });
            _tail = task;
            return task;
        }
    }
}
