/*
 * Holds at most one pending report period for the next screen to claim, keyed by menu. Set
 * overwrites any earlier hand-off, keeps only the date part of both ends and stamps the time in
 * UTC. Each Take method gives the period back only when the menu key matches.
 */
namespace Meltedex.Billing.UI.Common;

public static class ReportPeriodHandoff
{
    static (string Menu, DateTime From, DateTime To, string? View, DateTime Made)? _pending;
    static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);
    public static void Set(string menuKey, DateTime from, DateTime to, string? view = null) => _pending = (menuKey, from.Date, to.Date, view, DateTime.UtcNow);

    public static string? TakeView(string menuKey)
    {
        var p = _pending;
        // A different key leaves the hand-off in place for its own screen. A matching key always
        // consumes it, even when it is over thirty seconds old, so a stale period is thrown away
        // and never kept.
        if (p is null || p.Value.Menu != menuKey) return null;
        _pending = null;
        return DateTime.UtcNow - p.Value.Made > Lifetime ? null : p.Value.View;
    }

    public static (DateTime From, DateTime To, string? View)? TakeRequest(string menuKey)
    {
        var p = _pending;
        if (p is null || p.Value.Menu != menuKey) return null;
        _pending = null;
        return DateTime.UtcNow - p.Value.Made > Lifetime ? null : (p.Value.From, p.Value.To, p.Value.View);
    }

    public static (DateTime From, DateTime To)? Take(string menuKey)
    {
        var p = _pending;
        if (p is null || p.Value.Menu != menuKey) return null;
        _pending = null;
        return DateTime.UtcNow - p.Value.Made > Lifetime ? null : (p.Value.From, p.Value.To);
    }
}
