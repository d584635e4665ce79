/*
 * Tracks a per-async-flow nesting depth so code can ask whether it is running inside an inbound
 * apply scope. Begin raises the depth and returns a lease that, when disposed, writes back the
 * depth captured at entry. IsActive is true while the depth is above zero. Leases must be disposed
 * in reverse order of Begin, as nested using-blocks do.
 */
using System.Threading;

namespace Meltedex.Billing.Services;

/// <summary>
/// Ambient scope that marks a thread of execution as running the group-sync *apply* path — inbound rows being applied from the cloud service.
/// AsyncLocal flows with the containing async context, so nested calls all observe it and the scope ends automatically when the using-block unwinds.
/// Outside a scope IsActive is false.
/// </summary>
public sealed class InboundReplicationScope : IInboundReplicationScope
{
    // Nesting depth, NOT a boolean: a sticky false→true flag would leak an apply scope onto every later normal write on that async chain.
    private readonly AsyncLocal<int> _depth = new AsyncLocal<int>();

    public bool IsActive => _depth.Value > 0;

    /// <summary>Enters an apply scope; disposing restores the prior depth (nesting-safe — an inner Begin/Dispose pair can't prematurely close an outer scope).</summary>
    public IDisposable Begin()
    {
        // Example: an outer Begin sees 0 and sets 1, an inner Begin sees 1 and sets 2; disposing
        // the inner restores 1, so IsActive stays true, and disposing the outer restores 0.
        int prior = _depth.Value;
        _depth.Value = prior + 1;
        return new Lease(this, prior);
    }

    private sealed class Lease : IDisposable
    {
        private InboundReplicationScope? _owner;
        private readonly int _prior;

        public Lease(InboundReplicationScope owner, int prior)
        {
            _owner = owner;
            _prior = prior;
        }

        public void Dispose()
        {
            // Atomic take so a double-Dispose can't restore twice and pop a scope that a nested scope still needs.
            InboundReplicationScope? owner = Interlocked.Exchange(ref _owner, null);
            if (owner != null)
            {
                // Restores the captured value instead of decrementing, so the depth can never fall
                // below what it was at entry.
                owner._depth.Value = _prior;
            }
        }
    }
}
