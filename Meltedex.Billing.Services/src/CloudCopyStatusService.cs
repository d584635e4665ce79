/*
 * Says, for the dashboard, whether this firm has a cloud copy that would survive losing this PC.
 * An unlinked firm, or one whose opening copy has not gone live, needs setting up. A live firm is
 * ready while everything made here has reached the cloud, and needs attention while entries wait,
 * were refused, or the sign-in is gone. It reads the link from the database and the sync counts
 * from the sync status service; it makes no network call.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services;

public sealed class CloudCopyStatusService
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly CloudFirmLinkService _links;
    private readonly CloudSyncStatusService _sync;

    public CloudCopyStatusService(
        IDbContextFactory<BillingDbContext> factory, CloudFirmLinkService links, CloudSyncStatusService sync)
    {
        _factory = factory;
        _links = links;
        _sync = sync;
    }

    public CloudCopyStatus Current()
    {
        var binding = _links.Current();
        if (binding is null)
        {
            return new CloudCopyStatus(CloudCopyTone.NeedsSetup, "Not set up",
                "Only this PC holds these books.",
                "Link this firm to Meltedex Cloud in Cloud Account to keep a copy there.", false, null);
        }

        bool live;
        using (var db = _factory.CreateDbContext())
        {
            live = CloudFirmMode.IsLive(db);
        }
        if (!live)
        {
            return new CloudCopyStatus(CloudCopyTone.NeedsSetup, "Opening copy not finished",
                "The cloud does not hold these books yet.",
                "Finish the opening copy in Cloud Account.", false, null);
        }

        var status = _sync.Current;
        var since = binding.ActivatedAtUtc;
        if (status.NeedsAttention || status.NoCredentials)
        {
            var detail = status.PausedForSignIn || status.NoCredentials
                ? "Sending is paused until this PC signs in."
                : $"{status.Conflicted + status.Failed} entries were not accepted.";
            return new CloudCopyStatus(CloudCopyTone.NeedsAttention, "Needs attention", detail,
                "Open Cloud Account to see what is holding the cloud copy back.", false, since);
        }
        if (status.Outstanding > 0)
        {
            return new CloudCopyStatus(CloudCopyTone.NeedsAttention, "Sending",
                $"{status.Outstanding} entries are waiting to reach the cloud.",
                status.Unreachable
                    ? "Meltedex Cloud could not be reached on the last try; entries go once the internet is back."
                    : "Entries go by themselves; keep this PC on until they have gone.", false, since);
        }

        var contact = status.LastSuccessfulContactUtc is { } last ? " Last sent " + last.ToLocalTime().ToString("dd MMM yyyy HH:mm") + "." : "";
        return new CloudCopyStatus(CloudCopyTone.Ready, "Up to date",
            "Everything made here is in the cloud." + contact,
            "Losing this PC would lose nothing entered since the books went live in the cloud.", true, since);
    }
}
