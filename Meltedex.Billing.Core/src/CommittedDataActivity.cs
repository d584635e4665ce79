/*
 * Keeps a commit count and the UTC time of the latest commit in static fields, written and read
 * through Interlocked so every thread sees whole values.
 */
using System.Threading;

namespace Meltedex.Billing.Core;

/// A process-local change clock for committed business data. It is deliberately not persisted: it answers
/// "did this running app commit something after I last looked?", which is all the open screens need.
public static class CommittedDataActivity
{
    private static long _version;
    private static long _lastChangedUtcTicks;

    public static long Version => Interlocked.Read(ref _version);

    public static DateTime LastChangedUtc
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastChangedUtcTicks);
            // Zero ticks means nothing has been committed yet and is reported as
            // DateTime.MinValue.
            return ticks == 0 ? DateTime.MinValue : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    public static void MarkCommitted(int affectedRows)
    {
        // A commit touching no rows changes neither value.
        if (affectedRows <= 0) return;
        Interlocked.Exchange(ref _lastChangedUtcTicks, DateTime.UtcNow.Ticks);
        Interlocked.Increment(ref _version);
    }
}
