/*
 * Holds a baseline of wall time and monotonic milliseconds, and on each Observe predicts the wall
 * time from how far the counter has moved since then. A checkpoint that misses the prediction by
 * more than two minutes, or whose counter went backwards, becomes the new baseline, so only ten
 * unbroken minutes of agreement count as steady.
 */
namespace Meltedex.Billing.Core;

/// <summary>
/// Decides whether the wall clock has been running steadily: a stretch of wall time that also passed on
/// a monotonic counter, with both still agreeing at the end. A wall clock that does not keep pace with
/// the monotonic counter, or a counter that runs backwards, restarts the window.
/// </summary>
public sealed class SteadyClock
{
    /// <summary>How long the two must keep agreeing before a checkpoint counts as steady.</summary>
    public static readonly TimeSpan SteadyFor = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How far the wall clock may drift from the time predicted by the monotonic counter before the window
    /// is thrown away.
    /// </summary>
    public static readonly TimeSpan JumpTolerance = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Null until the first Observe, which only sets the baseline and returns false.
    /// </summary>
    DateTime? _baselineUtc;
    long _baselineTicksMs;

    /// <summary>
    /// Records one checkpoint. Returns true while the wall clock and the monotonic counter have agreed for
    /// at least <see cref="SteadyFor"/> since the window began.
    /// </summary>
    public bool Observe(DateTime wallUtc, long monotonicMs)
    {
        var wall = wallUtc.Kind == DateTimeKind.Utc ? wallUtc : wallUtc.ToUniversalTime();

        if (_baselineUtc is not { } baselineUtc)
        {
            Reset(wall, monotonicMs);
            return false;
        }

        var monotonicGain = TimeSpan.FromMilliseconds(monotonicMs - _baselineTicksMs);
        // A backwards counter is the process restarting, not the clock moving: no credit.
        if (monotonicGain < TimeSpan.Zero)
        {
            Reset(wall, monotonicMs);
            return false;
        }

        // Either clock racing the other throws the window away (|wall - predicted|).
        var wallGain = wall - (baselineUtc + monotonicGain);
        // Example: baseline 12:00 at counter 0; at counter 600000 the prediction is 12:10, so a
        // wall time of 12:11 passes and returns true, while 12:13 resets.
        if (wallGain.Duration() > JumpTolerance)
        {
            Reset(wall, monotonicMs);
            return false;
        }

        // Passing checks never move the baseline, so once true it stays true until a reset.
        return monotonicGain >= SteadyFor;
    }

    void Reset(DateTime wall, long monotonicMs)
    {
        _baselineUtc = wall;
        _baselineTicksMs = monotonicMs;
    }
}
