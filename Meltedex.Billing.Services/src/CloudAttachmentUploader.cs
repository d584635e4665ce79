/*
 * Moves attachment bytes from this device to cloud storage in bounded passes, with each step using
 * its own short-lived database context. A pass first gives cloud ids to local-only attachments
 * whose owning document already has a cloud sync id. It then reads a batch of due rows and closes
 * that context before any slow work begins. For each row it re-reads the owner's sync id and
 * checks the local file against its stored SHA-256. It then uploads the file and either announces
 * the copy through the outbox or records an error with a retry time.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// The copy half of the voucher proof: moves an attachment's bytes from this device to the
/// cloud through the upload service, and announces the copy through the outbox in the same
/// transaction that marks it uploaded. Attachments that predate the cloud are first given a
/// cloud id once their owning document has one.
/// </summary>
public sealed class CloudAttachmentUploader
{
    /// <summary>
    /// Serves two purposes: it is the error code stored on a row, and adoption uses it as a marker
    /// to skip that row on later passes.
    /// </summary>
    public const string OwnerNotInCloud = "attachment.owner-not-in-cloud";

    /// <summary>
    /// Caps each upload pass at 10 rows. Backoff also uses it as the exponent ceiling, so the
    /// exponent stops at 10.
    /// </summary>
    private const int PerPass = 10;

    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly ICloudAttachmentUploads _uploads;
    private readonly CloudSyncOutboxService _outbox;
    private readonly IDeviceIdentityProvider _identity;
    private readonly IBusinessClock _clock;

#pragma warning disable CA1869 // one serializer for the uploader's whole life
    /// <summary>
    /// Web defaults write camelCase property names into the outbox payload.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
#pragma warning restore CA1869

    public CloudAttachmentUploader(
        IDbContextFactory<BillingDbContext> factory,
        ICloudAttachmentUploads uploads,
        CloudSyncOutboxService outbox,
        IDeviceIdentityProvider identity,
        IBusinessClock clock)
    {
        _factory = factory;
        _uploads = uploads;
        _outbox = outbox;
        _identity = identity;
        _clock = clock;
    }

    /// <returns>How many attachments were announced this pass (each one cloud sync mutation).</returns>
    public async Task<int> UploadDueAsync(CancellationToken cancellationToken = default)
    {
        // Captured once, so "due" means due at the start of the pass, even if uploads take a long
        // time.
        var now = _clock.UtcNow;
        var announced = 0;

        List<DocumentAttachment> firm;
        string? company;
        await using (var db = await _factory.CreateDbContextAsync(cancellationToken))
        {
            // When the firm is not cloud-operational, the pass does nothing at all, not even
            // adoption.
            if (!CloudWriteSafety.IsOperationalCloudFirm(db))
            {
                return 0;
            }

            // Local-only attachments whose owning document already reached the cloud get a
            // cloud id first, so this same pass can upload them.
            await AdoptEarlierAttachmentsAsync(db, cancellationToken);

            // A row is due when it is pending upload, already has a cloud id and is not terminal
            // (MaxValue). It must also have no retry time or one that has passed. Ordering by Id
            // keeps the batch in a stable order across passes.
            var firmList = await db.DocumentAttachments
                .AsNoTracking()
                .Where(x => x.CloudState == CloudAttachmentState.PendingUpload
                    && x.CloudAttachmentId != null
                    && x.CloudNextAttemptAtUtc != DateTime.MaxValue
                    && (x.CloudNextAttemptAtUtc == null || x.CloudNextAttemptAtUtc <= now))
                .OrderBy(x => x.Id)
                .Take(PerPass)
                .ToListAsync(cancellationToken);
            firm = firmList;
            // Resolved while the context is still open; only used to build each attachment's local
            // file path.
            company = CompanyRegistry.DatabaseOf(db.Database.GetDbConnection().ConnectionString);
        }

        // Rows run one after another, and each write opens a fresh context, so one row's failure
        // to save does not undo another's.
        foreach (var row in firm)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Read again here because the owner may have changed since the batch was loaded. An
            // unknown entity type also yields null.
            var ownerSyncId = await OwnerSyncIdAsync(row, cancellationToken);
            if (ownerSyncId is null)
            {
                // The cloud id is kept, but the LocalOnly state drops the row from the due query.
                await UpdateAsync(row.Id, r =>
                {
                    r.CloudState = CloudAttachmentState.LocalOnly;
                    r.CloudLastErrorCode = OwnerNotInCloud;
                }, cancellationToken);
                continue;
            }

            var path = DocumentStorage.AttachmentPath(company, row);
            var present = File.Exists(path);
            if (!present || !await MatchesAsync(path, row.Sha256, cancellationToken))
            {
                // A missing file or a hash mismatch counts as an attempt and waits one day. It
                // does not use the normal backoff.
                await UpdateAsync(row.Id, r => Park(r, "attachment.local-file-missing", TimeSpan.FromDays(1)), cancellationToken);
                continue;
            }

            // The due query only selects rows with a cloud id, so this value is never null here.
            var cloudId = row.CloudAttachmentId!.Value;
            var request = new AttachmentUploadRequest(
                cloudId,
                row.EntityType,
                ownerSyncId.Value,
                row.OriginalFileName,
                row.ContentType,
                row.SizeBytes,
                row.Sha256.ToUpperInvariant());

            var result = await _uploads.UploadAsync(request, path, cancellationToken);
            switch (result.Outcome)
            {
                case CloudAttachmentUploadOutcome.Uploaded:
                    // If this returns false, nothing was committed and the row stays pending with
                    // its earlier retry time. It is picked up, and uploaded again, on the next
                    // pass.
                    if (await AnnounceAsync(row.Id, request, row.Note, cancellationToken))
                    {
                        announced++;
                    }
                    break;
                // A terminal outcome leaves the attempt count alone. The MaxValue sentinel keeps
                // the row out of every later due query.
                case CloudAttachmentUploadOutcome.Terminal:
                    await UpdateAsync(row.Id, r =>
                    {
                        r.CloudLastErrorCode = result.Code;
                        r.CloudNextAttemptAtUtc = DateTime.MaxValue;
                    }, cancellationToken);
                    break;
                default:
                    // The wait is computed before Park increments the count, so it uses the new
                    // count. For example, a row with 2 attempts waits Backoff(3) = 4 minutes and
                    // ends with 3 attempts.
                    await UpdateAsync(row.Id, r => Park(r, result.Code, wait: result.Code == "voucher_proof_devices_need_update"
                        ? TimeSpan.FromMinutes(5)
                        : Backoff(r.CloudUploadAttempts + 1)), cancellationToken);
                    break;
            }
        }

        return announced;
    }

    /// <summary>
    /// Gives local-only attachments a fresh cloud id once their owning document has a cloud
    /// sync id, so the upload pass picks them up. Attachments whose owner never reached the
    /// cloud are marked with <see cref="OwnerNotInCloud"/> and left out of later passes.
    /// </summary>
    const int AdoptPerPass = 50;

    /// <summary>
    /// The rows are tracked, so every change below is written by the single save at the end,
    /// including the marker set on owners that are not in the cloud.
    /// </summary>
    private static async Task AdoptEarlierAttachmentsAsync(
        BillingDbContext db, CancellationToken cancellationToken)
    {
        var pending = await db.DocumentAttachments
            .Where(x => x.CloudAttachmentId == null
                && x.CloudState == CloudAttachmentState.LocalOnly
                && (x.CloudLastErrorCode == null || x.CloudLastErrorCode != OwnerNotInCloud))
            .OrderBy(x => x.Id)
            .Take(AdoptPerPass)
            .ToListAsync(cancellationToken);

        if (pending.Count == 0)
        {
            return;
        }

        foreach (var row in pending)
        {
            // Uses the same owner lookup as OwnerSyncIdAsync, but in the caller's context. An
            // unrecognised entity type counts as an owner not in the cloud.
            var ownerSyncId = row.EntityType switch
            {
                "Expense" => await db.ExpenseEntries.Where(x => x.Id == row.EntityId).Select(x => x.CloudDocumentSyncId).SingleOrDefaultAsync(cancellationToken),
                "Receipt" => await db.ReceiptVouchers.Where(x => x.Id == row.EntityId).Select(x => x.CloudDocumentSyncId).SingleOrDefaultAsync(cancellationToken),
                "Payment" => await db.PaymentVouchers.Where(x => x.Id == row.EntityId).Select(x => x.CloudDocumentSyncId).SingleOrDefaultAsync(cancellationToken),
                "PurchaseInvoice" => await db.PurchaseInvoices.Where(x => x.Id == row.EntityId).Select(x => x.CloudDocumentSyncId).SingleOrDefaultAsync(cancellationToken),
                _ => null
            };

            if (ownerSyncId is null)
            {
                // The owning document never reached the cloud, so no upload can succeed;
                // the reason keeps the row out of later passes.
                row.CloudLastErrorCode = OwnerNotInCloud;
                continue;
            }

            // This one id later serves as the upload's attachment id, the outbox command id and
            // the entity key.
            row.CloudAttachmentId = Guid.NewGuid();
            row.CloudState = CloudAttachmentState.PendingUpload;
            row.CloudLastErrorCode = null;
            // Clearing the retry time makes the row due straight away, so the upload step of this
            // same pass can select it.
            row.CloudNextAttemptAtUtc = null;
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Enqueues in the SAME transaction as the state flip, so a copy the cloud
    /// metadata never learns about cannot be marked uploaded (and a cancel mid-flight cannot
    /// orphan the outbox row behind a rolled-back flip).</summary>
    private async Task<bool> AnnounceAsync(
        int rowId, AttachmentUploadRequest request, string? note, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Both early returns dispose the transaction without committing, so the outbox row and the
        // state change are saved together or not at all.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

        var row = await db.DocumentAttachments.SingleOrDefaultAsync(x => x.Id == rowId, cancellationToken);
        if (row is null)
        {
            // The attachment was deleted while its copy was in flight: nothing to announce.
            return false;
        }

        var payload = new DocumentAttachmentCreateV1(
            request.AttachmentId,
            request.OwnerType,
            request.OwnerSyncId,
            request.FileName,
            request.ContentType,
            request.SizeBytes,
            request.Sha256,
            note);

        // The entity key is the id formatted with hyphens ("D"), matching the attachment id sent
        // in the payload.
        var queued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            request.AttachmentId,
            _identity.GetOrCreate().DeviceId,
            "document-attachment.create.v1",
            nameof(DocumentAttachment),
            request.AttachmentId.ToString("D"),
            JsonSerializer.Serialize(payload, Json)));

        if (!queued.Success)
        {
            return false;
        }

        // This state is not pending upload, so the due query never selects the row again.
        row.CloudState = CloudAttachmentState.UploadedPendingAnnouncement;
        row.CloudLastErrorCode = null;
        row.CloudNextAttemptAtUtc = null;

        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return true;
    }

    private async Task<Guid?> OwnerSyncIdAsync(DocumentAttachment row, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        return row.EntityType switch
        {
            "Expense" => await db.ExpenseEntries.Where(x => x.Id == row.EntityId).Select(x => x.CloudDocumentSyncId).SingleOrDefaultAsync(cancellationToken),
            "Receipt" => await db.ReceiptVouchers.Where(x => x.Id == row.EntityId).Select(x => x.CloudDocumentSyncId).SingleOrDefaultAsync(cancellationToken),
            "Payment" => await db.PaymentVouchers.Where(x => x.Id == row.EntityId).Select(x => x.CloudDocumentSyncId).SingleOrDefaultAsync(cancellationToken),
            "PurchaseInvoice" => await db.PurchaseInvoices.Where(x => x.Id == row.EntityId).Select(x => x.CloudDocumentSyncId).SingleOrDefaultAsync(cancellationToken),
            _ => null
        };
    }

    /// <summary>
    /// Every call counts as an attempt, even the fixed one-day and five-minute waits. Those counts
    /// then feed the exponential wait for later retryable failures.
    /// </summary>
    private void Park(DocumentAttachment row, string code, TimeSpan wait)
    {
        // The retry time uses the clock at this moment, not the time captured when the pass
        // started.
        row.CloudUploadAttempts++;
        row.CloudLastErrorCode = code;
        row.CloudNextAttemptAtUtc = _clock.UtcNow + wait;
    }

    // 1 minute doubling to a 6-hour ceiling.
    internal static TimeSpan Backoff(int attempts)
        => TimeSpan.FromMinutes(Math.Min(360, Math.Pow(2, Math.Clamp(attempts - 1, 0, PerPass))));

    /// <summary>
    /// If the attachment was deleted mid-pass, the change is dropped silently.
    /// </summary>
    private async Task UpdateAsync(int rowId, Action<DocumentAttachment> change, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var row = await db.DocumentAttachments.SingleOrDefaultAsync(x => x.Id == rowId, cancellationToken);
        if (row is null)
        {
            return;
        }

        change(row);
        await db.SaveChangesAsync(cancellationToken);
    }

    private static async Task<bool> MatchesAsync(string path, string sha256, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString gives upper-case hex. The case-insensitive compare also accepts a
        // hash stored in lower case.
        return Convert.ToHexString(hash).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }
}
