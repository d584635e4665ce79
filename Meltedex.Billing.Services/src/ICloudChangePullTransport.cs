/*
 * The inbound half of sync at the network edge: one page of changes committed after a cursor.
 * UnconfiguredCloudChangePullTransport and DesktopCloudChangePullTransport implement it.
 */
namespace Meltedex.Billing.Services;

public interface ICloudChangePullTransport
{
    Task<CloudChangePullResult> PullAsync(long after, int limit, CancellationToken cancellationToken);
}
