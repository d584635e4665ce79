/*
 * Sends a GST registration change to the cloud firm and, once the reply is verified, writes the
 * cloud's returned profile into the single local company. ChangeAsync needs a cloud binding and
 * stored credentials, then opens one transaction, refuses while outbox entries are unfinished,
 * calls the cloud, checks the profile and applies it before committing. Every early return leaves
 * that transaction uncommitted. RequiresConfirmation tells callers whether an edit touches fields
 * that must take this path.
 */
using System.Net.Http.Json;

using Microsoft.EntityFrameworkCore;

using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed class CloudGstRegistrationClient
{
    IDbContextFactory<Data.BillingDbContext> factory;
    CloudFirmLinkService links;
    ICloudSyncCredentialSource credentials;
    IInboundReplicationScope inbound;
    ICloudSyncSignal signal;
    IBusinessClock clock;
    Func<string, Result<CloudApiClient>>? clientFactory;

    public CloudGstRegistrationClient(IDbContextFactory<Data.BillingDbContext> factory,
        CloudFirmLinkService links, ICloudSyncCredentialSource credentials,
        IInboundReplicationScope inbound, ICloudSyncSignal signal, IBusinessClock clock,
        Func<string, Result<CloudApiClient>>? clientFactory = null)
    {
        this.factory = factory;
        this.links = links;
        this.credentials = credentials;
        this.inbound = inbound;
        this.signal = signal;
        this.clock = clock;
        this.clientFactory = clientFactory;
    }

    public bool IsCloudFirm()
    {
        using var db = factory.CreateDbContext();
        return CloudWriteSafety.IsOperationalCloudFirm(db);
    }

    public bool RequiresConfirmation(Company edit)
    {
        using var db = factory.CreateDbContext();
        if (!CloudWriteSafety.IsOperationalCloudFirm(db)) return false;
        var current = db.Companies.Include(x => x.GstSchemePeriods).Single();
        GstSchemePeriodPolicy.ApplyCurrentTreatment(current, clock.Today);
        // Effective dates are compared by date only, so two null dates count as equal. GSTIN text
        // is trimmed and compared ignoring case, so "ab1 " and "AB1" are the same, and a real
        // GSTIN difference matters only when registered GST documents already exist.
        return current.GstScheme != edit.GstScheme
            || current.CompositionCategory != edit.CompositionCategory
            || current.GstSchemeEffectiveFrom?.Date != edit.GstSchemeEffectiveFrom?.Date
            || (!string.Equals(current.Gstin?.Trim(), edit.Gstin?.Trim(), StringComparison.OrdinalIgnoreCase)
                && CompanyService.HasRegisteredGstDocuments(db));
    }

    // Owns the complete shared-identity transaction. It never navigates or commits unconfirmed edits.
    public async Task<Result> ChangeAsync(Company edit,
        CancellationToken cancellationToken = default)
    {
        var binding = links.Current();
        var proof = await credentials.CurrentAsync(cancellationToken);
        if (binding == null || proof == null)
        {
            return Result.Fail("Sign in to Meltedex Cloud on this PC before changing "
                + "GST registration.");
        }

        await using var db = await factory.CreateDbContextAsync(cancellationToken);
        await using var transaction =
            await db.Database.BeginTransactionAsync(cancellationToken);

        // Only Acknowledged and Failed count as finished. Returning here disposes the transaction
        // without committing it.
        if (await db.CloudSyncOutboxMessages.AnyAsync(
            x => x.Status != CloudSyncOutboxStatus.Acknowledged && x.Status != CloudSyncOutboxStatus.Failed,
            cancellationToken))
        {
            return Result.Fail("Finish syncing this PC's pending entries before changing GST "
                + "registration. If an entry is stuck with a sync error, contact Meltedex support.");
        }

        // An injected factory replaces the default HTTP client creation, and either one is given
        // the binding's cloud origin.
        var clientResult = (clientFactory ?? (address => CloudHttpClientFactory.Create(address))) (binding.CloudOrigin);
        if (!clientResult.Success || clientResult.Value == null)
        {
            return Result.Fail("Could not connect to Meltedex Cloud.");
        }

        var result = await clientResult.Value.ChangeGstAsync(proof.AccessToken, proof.DeviceId,
            proof.DeviceCredential,
            new FirmGstChangeRequest(edit.ProfileRevision, (int)edit.GstScheme,
                (int)edit.CompositionCategory,
                DateOnly.FromDateTime(clock.Today), edit.Gstin, LocalWritesPausedAndSynced: true),
            cancellationToken);
        // Runs whether or not the cloud call succeeded.
        signal.QueueChanged();
        if (!result.Success || result.Value == null)
        {
            return Result.Fail("Could not confirm the GST change. Sync and refresh Company Setup "
                + "before trying again. This server may require an update.");
        }

        var reply = result.Value.Data;
        if (!reply.Accepted)
        {
            // The cloud's refusal text is shown only when present and at most 2000 characters
            // long, and the generic message is used otherwise.
            return Result.Fail(reply.Refusal is { Length: <= 2000 } refusal
                ? refusal
                : "The GST change was refused. Refresh and review the effective date.");
        }

        var profile = reply.Profile;
        // The reply must belong to the bound firm, carry GST history, pass validation and sit
        // exactly one revision above the edit, so an edit at revision 7 accepts only revision 8.
        if (profile == null || profile.FirmId != binding.CloudFirmId
            || profile.GstHistory == null || profile.Revision != edit.ProfileRevision + 1
            || !FirmProfileSync.IsValid(profile))
        {
            return Result.Fail("The confirmation could not be verified. Sync before continuing.");
        }

        var local = await db.Companies.Include(x => x.GstSchemePeriods).SingleAsync(cancellationToken);

        // The edit is already current; adopt only an exact cloud match. A different
        // revision means another sync changed the parent while this request was away.
        if (local.ProfileRevision != edit.ProfileRevision
            && !FirmProfileSync.Holds(local, profile))
        {
            return Result.Fail("GST was confirmed in the cloud. Sync and reopen Company Setup "
                + "before saving other changes.");
        }

        // Snapshot staging, profile apply and save all run inside the inbound scope, which closes
        // before the commit.
        using (inbound.Begin())
        {
            FirmGstIdentity.StageLegacySnapshots(db, local);
            FirmProfileSync.Apply(local, profile);
            await db.SaveChangesAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
        // Copies the saved values and the new revision back onto the caller's edit, so a later
        // save starts from the confirmed profile.
        edit.GstScheme = local.GstScheme;
        edit.CompositionCategory = local.CompositionCategory;
        edit.GstSchemeEffectiveFrom = local.GstSchemeEffectiveFrom;
        edit.Gstin = local.Gstin;
        edit.ProfileRevision = local.ProfileRevision;
        return Result.Ok();
    }
}
