/*
 * Sends a purchase bill to the signed-in firm's Cloud account, polls the job until Cloud returns a
 * reading the user reviews, and gets or sets the firm's Cloud AI consent. Every call first checks
 * Available, then takes the current firm binding and device credentials and passes the access
 * token, device id and device credential to the Cloud client. A separate path finishes inbox
 * entries whose reading was already applied to a local draft: CompletePendingAsync picks up to
 * five of them and calls CompleteAsync for each. All completions share one gate, so only one runs
 * at a time. The firm's CloudFirmId is checked again around each network step, so work for a firm
 * stops once the user switches away.
 */
using Meltedex.Billing.Contracts;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using System.Text.Json;

namespace Meltedex.Billing.Services.LocalAi;

/// <summary>
/// Reads a purchase bill on Meltedex Cloud for the firm that is currently
/// signed in. Two hard guarantees: the selected firm must be the one the job
/// belongs to, and the Cloud account must be still signed in. Nothing is
/// posted — Cloud returns a reviewable reading.
/// </summary>
public sealed class CloudPurchaseBillReader
{
    /// <summary>
    /// Current() returns the signed-in firm binding or null; its CloudFirmId is compared again and
    /// again to notice a firm switch.
    /// </summary>
    private readonly CloudFirmLinkService links;
    /// <summary>
    /// Supplies the access token, device id and device credential for every Cloud call; a null
    /// result is treated as signed out.
    /// </summary>
    private readonly ICloudSyncCredentialSource credentials;
    private readonly CloudPurchaseBillOptions options;
    private readonly PurchaseBillInboxService inbox;
    /// <summary>
    /// Each completion opens and disposes its own context and only reads from it, with
    /// AsNoTracking.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> factory;

    // _completionGate lets only one completion run at a time; a second
    // caller does not wait for it but gives up at once. _retryOffset rotates
    // which pending entries a sweep retries.
    private readonly SemaphoreSlim _completionGate = new(1, 1);
    /// <summary>
    /// Grows across sweeps and is taken modulo the current pending count. For example, with 7
    /// pending entries, the first sweep tries 0 to 4 and the next tries 5, 6, 0, 1, 2, if the list
    /// is unchanged.
    /// </summary>
    private int _retryOffset;

    public CloudPurchaseBillReader(
        CloudFirmLinkService links,
        ICloudSyncCredentialSource credentials,
        CloudPurchaseBillOptions options,
        PurchaseBillInboxService inbox,
        IDbContextFactory<BillingDbContext> factory)
    {
        this.links = links;
        this.credentials = credentials;
        this.options = options;
        this.inbox = inbox;
        this.factory = factory;
    }

    /// <summary>The completion transport; can be replaced through an
    /// initializer.</summary>
    internal Func<string, Result<CloudApiClient>> CompletionClient { get; init; } =
        key => CloudHttpClientFactory.Create(key);

    /// <summary>True only when deployment policy allows Cloud reading AND a
    /// firm is currently signed in to Meltedex Cloud.</summary>
    public bool Available => options.Enabled && links.Current() is not null;

    /// <summary>
    /// Retries completion of applied inbox entries that have a Cloud job but
    /// are not yet marked CloudApplied. Picks at most 5 entries per
    /// invocation through a rotating offset, so older entries are not starved
    /// once more than 5 accumulate. The whole sweep runs under a 10s ceiling;
    /// when it fires, the remaining entries are left for a later sweep.
    /// </summary>
    public async Task CompletePendingAsync(CancellationToken ct = default)
    {
        // Nothing is swept while Cloud reading is disabled or no firm is signed in.
        if (!Available)
        {
            return;
        }

        // Pending means the entry was applied locally, has a Cloud job and has not yet been marked
        // CloudApplied.
        var entries = await inbox.ListAsync(ct);
        var pending = entries.Where(x =>
            x.Status == PurchaseBillInboxStatus.Applied && x.CloudJobId is not null && !x.CloudApplied).ToArray();
        if (pending.Length == 0)
        {
            return;
        }

        // Linked to the caller's token, so either the caller or the 10-second ceiling can stop the
        // sweep.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(TimeSpan.FromSeconds(10));
        // Math.Min keeps a sweep from visiting the same entry twice when fewer than five are
        // pending.
        for (var i = 0; i < Math.Min(5, pending.Length); i++)
        {
            var entry = pending[_retryOffset++ % pending.Length];
            try
            {
                // The bool result is ignored. A false result, such as a busy gate or an entry that
                // no longer qualifies, just leaves the entry for a later sweep.
                await CompleteAsync(entry.Id, budget.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The ceiling fired: stop here and leave this entry and the
                // rest for a later sweep.
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancellation by the sweep's own caller is passed on, not swallowed.
                throw;
            }
            catch (Exception)
            {
                // A failed repair must not stop the sweep; it is retried later.
            }
        }
    }

    /// <summary>
    /// Completes an inbox entry Cloud already materialized into a draft
    /// PurchaseInvoice: asks Cloud to apply the reading to that draft (only
    /// while it is still a draft), then marks the inbox entry CloudApplied.
    /// An already-CloudApplied entry returns true without any network call.
    /// Returns false when another completion is already running.
    /// </summary>
    public async Task<bool> CompleteAsync(Guid inboxId, CancellationToken ct = default)
    {
        if (!Available)
        {
            return false;
        }

        // A zero timeout makes this return false at once when another completion holds the gate.
        // The try starts only after the gate is taken, so the finally never releases a gate this
        // call does not hold.
        if (!await _completionGate.WaitAsync(0, ct))
        {
            return false;
        }

        try
        {
            var entries = await inbox.ListAsync(ct);
            // Every condition must hold: the entry exists and is Applied, has both a job id and an
            // invoice id, a firm is signed in, and the entry belongs to that firm. The pattern
            // matches also capture jobId, purchaseId and binding for the steps below.
            var entry = entries.SingleOrDefault(x => x.Id == inboxId);
            if (entry is null || entry.Status != PurchaseBillInboxStatus.Applied
                || entry.CloudJobId is not { } jobId || entry.AppliedPurchaseInvoiceId is not { } purchaseId
                || links.Current() is not { } binding || entry.CloudFirmId != binding.CloudFirmId)
            {
                return false;
            }

            // Makes repeat calls idempotent, with no database or network work.
            if (entry.CloudApplied)
            {
                return true;
            }

            await using var dbContext = await factory.CreateDbContextAsync(ct);
            var purchase = await dbContext.PurchaseInvoices.AsNoTracking()
                .SingleOrDefaultAsync(x => x.Id == purchaseId, ct);
            var attachmentGuid = purchase?.CloudDocumentSyncId;
            // The Cloud document id comes from the invoice's CloudDocumentSyncId. An invoice that
            // is no longer a draft is never completed.
            if (purchase is null || attachmentGuid is not { } documentId || purchase.Status != InvoiceStatus.Draft)
            {
                return false;
            }

            // The attachment must be the same file as the inbox entry (same SHA-256 and size) and
            // already uploaded with a Cloud id. Ordering by Id picks the same row each time when
            // there are duplicates.
            var attachment = await dbContext.DocumentAttachments.AsNoTracking()
                .Where(x => x.EntityType == "PurchaseInvoice" && x.EntityId == purchaseId
                    && x.Sha256 == entry.Sha256 && x.SizeBytes == entry.SizeBytes
                    && x.CloudState == CloudAttachmentState.Synced && x.CloudAttachmentId != null)
                .OrderBy(x => x.Id).FirstOrDefaultAsync(ct);
            if (attachment is null)
            {
                return false;
            }

            var credentials = await this.credentials.CurrentAsync(ct);
            // Re-verify the firm link immediately before the Cloud transport:
            // switching firms meanwhile must never mutate another firm's
            // Meltedex Cloud mapping.
            if (credentials is null || links.Current()?.CloudFirmId != binding.CloudFirmId)
            {
                return false;
            }

            // Only this path uses the replaceable CompletionClient; the other methods create their
            // client directly.
            var client = CompletionClient(binding.CloudOrigin);
            if (!client.Success)
            {
                return false;
            }

            // The completion is advisory, so its wait is bounded.
            using var completionDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            completionDeadline.CancelAfter(TimeSpan.FromSeconds(8));
            var result = await client.Value.ApplyPurchaseBillReadingAsync(
                credentials.AccessToken, credentials.DeviceId, credentials.DeviceCredential,
                jobId, documentId, completionDeadline.Token, attachment.CloudAttachmentId);
            // Success is accepted only when Cloud echoes the same job in state "applied" and the
            // firm is still the same after the call returned.
            if (!result.Success || result.Value is not { } job || job.JobId != jobId
                || job.State != "applied" || links.Current()?.CloudFirmId != binding.CloudFirmId)
            {
                return false;
            }

            // The firm and job are passed along with the entry id when it is marked.
            await inbox.MarkCloudAppliedAsync(inboxId, binding.CloudFirmId, jobId, ct);
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the 8-second deadline is turned into false. Cancellation of ct itself,
            // including the sweep's 10-second ceiling, propagates to the caller.
            return false;
        }
        finally
        {
            // Runs on every path after the gate was taken, including exceptions.
            _completionGate.Release();
        }
    }

    /// <summary>The firm's Cloud AI consent as Cloud reports it.</summary>
    public async Task<AiConsentStatus?> ConsentAsync(CancellationToken ct = default)
    {
        if (!Available)
        {
            return null;
        }

        // Null here means the status could not be obtained (signed out, no client or a failed
        // call); it does not mean consent is withdrawn.
        if (links.Current() is not { } binding || await credentials.CurrentAsync(ct) is not { } proof)
        {
            return null;
        }

        var client = CloudHttpClientFactory.Create(binding.CloudOrigin);
        if (!client.Success)
        {
            return null;
        }

        // Bounded only by the caller's token; there is no separate deadline.
        var result = await client.Value.AiConsentAsync(
            proof.AccessToken, proof.DeviceId, proof.DeviceCredential, ct);
        return result.Success ? result.Value : null;
    }

    /// <summary>Grants or withdraws the firm's Cloud AI consent.</summary>
    public async Task<bool> SetConsentAsync(bool enabled, string version, CancellationToken ct = default)
    {
        if (!Available)
        {
            return false;
        }

        if (links.Current() is not { } binding || await credentials.CurrentAsync(ct) is not { } proof)
        {
            return false;
        }

        var client = CloudHttpClientFactory.Create(binding.CloudOrigin);
        // The change request is sent only when a client was created, and false covers every
        // failure.
        return client.Success && (await client.Value.ChangeAiConsentAsync(
            proof.AccessToken, proof.DeviceId, proof.DeviceCredential,
            new AiConsentChange(enabled, version), ct)).Success;
    }

    /// <summary>
    /// Reads a bill with Meltedex Cloud. Cloud returns a REVIEWABLE reading — it
    /// does not write the firm's books. The caller gets back a proposal to
    /// review, exactly like the local reader.
    /// </summary>
    public async Task<ExtractedPurchaseBill> ReadAsync(
        byte[] bytes, string name, string type,
        IProgress<PurchaseBillExtractionProgress>? progress, CancellationToken ct,
        Func<Guid, Guid, CancellationToken, Task>? rememberJob = null)
    {
        if (!Available)
        {
            // Every failure in ReadAsync surfaces as an InvalidDataException carrying a message
            // for the user, never as a null result.
            throw new InvalidDataException(
                "Sign in to Meltedex Cloud to read this bill online.");
        }

        // Checked again after Available, because the binding can disappear between the two reads.
        var binding = links.Current()
            ?? throw new InvalidDataException("Sign in to Meltedex Cloud to read this bill online.");
        var proof = await credentials.CurrentAsync(ct)
            ?? throw new InvalidDataException("Sign in to Meltedex Cloud to read this bill online.");

        var client = CloudHttpClientFactory.Create(binding.CloudOrigin);
        if (!client.Success)
        {
            throw new InvalidDataException("Meltedex Cloud is not available. Your bill is safe in the inbox.");
        }

        // ONE deadline spans submission AND the status polling below, so a
        // job that never terminates costs at most five minutes.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(5));
        // The submission response goes through the same loop as each later status response.
        var result = await client.Value.ReadPurchaseBillAsync(
            proof.AccessToken, proof.DeviceId, proof.DeviceCredential,
            bytes, name, type, deadline.Token);
        // Ensures rememberJob runs once, with the job id of the first response, before any state
        // is examined. A job that fails at once is therefore still recorded.
        var rememberedAttempt = false;
        while (true)
        {
            // Never continue a job under a firm the user has switched away from.
            if (links.Current()?.CloudFirmId != binding.CloudFirmId)
            {
                // Thrown even if Cloud already finished, so a reading is never returned to a
                // different firm.
                throw new OperationCanceledException("The selected firm changed.", ct);
            }

            if (!result.Success || result.Value is null)
            {
                // Only the error code "ai_not_enabled" gets the subscription message; every other
                // failure gets the generic retry message.
                throw new InvalidDataException(result.ErrorCode == "ai_not_enabled"
                    ? "AI is not included in the current active subscription. View Plans & Pricing, or enter the bill by hand."
                    : "Cloud bill reading is not available just now. Your file is safe in the inbox; try again later.");
            }

            var job = result.Value;
            if (!rememberedAttempt && rememberJob is not null)
            {
                // If this callback throws, or the deadline fires inside it, the read is abandoned
                // with that exception.
                await rememberJob(binding.CloudFirmId, job.JobId, deadline.Token);
                rememberedAttempt = true;
            }
            if (job.State == "needsReview" && job.Bill is { } raw)
            {
                // The raw JSON is deserialized with the local reader's method, so both readers
                // return the same shape. A null result counts as an incomplete reading.
                return PurchaseBillExtractionService.DeserializeBill(raw.GetRawText())
                    ?? throw new InvalidDataException("The cloud reading was incomplete. Try again.");
            }

            // Any other state is terminal, including "needsReview" without a bill.
            if (job.State is not ("queued" or "reading"))
            {
                throw new InvalidDataException("This bill could not be read. Try again, or enter it by hand.");
            }

            progress?.Report(new PurchaseBillExtractionProgress(
                "Reading the bill online. You will review it before saving.", null, null));
            // Polls every 2 seconds, so the 5-minute deadline allows about 150 status checks. A
            // fired deadline ends the read with a cancellation exception, not an
            // InvalidDataException.
            await Task.Delay(TimeSpan.FromSeconds(2), deadline.Token);

            // Polls by the job id from the latest response.
            result = await client.Value.PurchaseBillReadStatusAsync(
                proof.AccessToken, proof.DeviceId, proof.DeviceCredential, job.JobId, deadline.Token);
        }
    }

}
