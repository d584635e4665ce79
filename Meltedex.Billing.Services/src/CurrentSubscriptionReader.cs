/*
 * Finds the cloud link that belongs to the open company and the account signed in on this device,
 * returns the cached plan snapshot for it, and can force a new sign-in against that cloud. Both
 * public methods start from the same selection and check it again after their own step, so a link
 * or account that changes meanwhile yields nothing instead of mixed data.
 */
namespace Meltedex.Billing.Services;

using System;
using System.Threading;
using System.Threading.Tasks;
using Meltedex.Billing.Core;

public sealed class CurrentSubscriptionReader
{
    private readonly CloudFirmLinkService _links;
    private readonly CloudSessionManager _sessions;
    private readonly IDeviceIdentityProvider _identity;
    private readonly ICloudSubscriptionSnapshotStore _snapshots;
    private readonly IExecutionContext _context;
    private readonly Func<string, Result<CloudApiClient>> _clientFactory;

    public CurrentSubscriptionReader(
        CloudFirmLinkService links,
        CloudSessionManager sessions,
        IDeviceIdentityProvider identity,
        ICloudSubscriptionSnapshotStore snapshots,
        IExecutionContext context,
        Func<string, Result<CloudApiClient>>? clientFactory = null)
    {
        _links = links;
        _sessions = sessions;
        _identity = identity;
        _snapshots = snapshots;
        _context = context;
        // Without an injected factory, clients come from CloudHttpClientFactory for the link's
        // origin.
        _clientFactory = clientFactory ?? (origin => CloudHttpClientFactory.Create(origin));
    }

    private Identity? Selected()
    {
        var binding = _links.Current();
        // No link, or a link to another company, including when no company is open, gives no
        // selection.
        if (binding is null || binding.LinkedCompanyId != _context.CurrentCompany?.Id)
        {
            return null;
        }
        var device = _identity.GetOrCreate().DeviceId;
        var account = _sessions.AccountIdentifier(binding.CloudOrigin, binding.CloudFirmId, device);
        return string.IsNullOrWhiteSpace(account)
            ? null
            : new(binding.CloudOrigin, binding.CloudFirmId, device, account, binding.LinkedCompanyId);
    }

    public CloudSubscriptionSnapshot? Current()
    {
        var selected = Selected();
        if (selected is null)
        {
            return null;
        }
        var snapshot = _snapshots.Read(selected.Origin, selected.Firm);
        // Identity is a record, so the second Selected() compares all five values; the snapshot is
        // kept only if its account matches and the selection is unchanged after the read.
        return snapshot?.AccountIdentifier == selected.Account && Selected() == selected ? snapshot : null;
    }

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        var selected = Selected();
        if (selected is null)
        {
            return;
        }
        var client = _clientFactory(selected.Origin);
        if (!client.Success || client.Value is null || Selected() != selected)
        {
            return;
        }
        // Forces reauthentication for the selected firm and device; the returned token is not used
        // here.
        await _sessions.AccessTokenAsync(
            selected.Origin,
            selected.Firm,
            selected.Device,
            client.Value,
            cancellationToken,
            forceRefresh: true);
    }

    private sealed record Identity(string Origin, Guid Firm, Guid Device, string Account, int Company);
}
