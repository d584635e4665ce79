/*
 * Marks the writes that replay what the cloud sent, so hooks that would turn a local edit into an
 * outgoing command can tell them apart and stay quiet. InboundReplicationScope keeps the mark
 * per async flow.
 */
namespace Meltedex.Billing.Services;

public interface IInboundReplicationScope
{
    /// <summary>True while the current flow is inside a Begin that has not been disposed.</summary>
    bool IsActive { get; }

    IDisposable Begin();
}
