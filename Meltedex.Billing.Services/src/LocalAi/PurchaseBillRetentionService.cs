/*
 * Deletes the stored source files of applied purchase bills, either in a sweep once they pass the
 * configured retention age or on operator request. A deletion goes ahead only while an attachment
 * with the same hash on the resulting purchase invoice passes integrity verification.
 * PurchaseBillInboxService holds the retention setting and the last-sweep date, picks the
 * candidates and performs the deletion. HasVerifiedAttachmentCopy is checked here before each
 * delete and is also handed to DeleteSourceAsync.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.LocalAi;

/// <summary>
/// Time-limited retention of APPLIED source invoices. Deletes the source ONLY
/// when (a) the entry is Applied, (b) its recorded Sha256 matches a document attachment on the resulting
/// purchase, and (c) that attachment passes the existing integrity verification. A draft or a failed
/// attachment is never eligible, so retention cannot destroy the only copy.
/// </summary>
public sealed class PurchaseBillRetentionService
{
    // 7, 30, 90 days, or 0 = keep forever.
    public static readonly int[] AllowedDays = [7, 30, 90, 0];

    private readonly PurchaseBillInboxService _inbox;
    private readonly DocumentService _documents;
    private readonly IDbContextFactory<BillingDbContext> _factory;

    public PurchaseBillRetentionService(PurchaseBillInboxService inbox, DocumentService documents, IDbContextFactory<BillingDbContext> factory)
    {
        _inbox = inbox;
        _documents = documents;
        _factory = factory;
    }

    /// <summary>
    /// The setting is stored by the inbox service; this class only reads it and validates writes.
    /// </summary>
    public int RetentionDays => _inbox.RetentionDays;

    public void SetRetentionDays(int days)
    {
        // Only 7, 30, 90 or 0 pass; a value such as 14 throws before anything is stored.
        if (!AllowedDays.Contains(days))
        {
            throw new ArgumentOutOfRangeException(nameof(days));
        }
        _inbox.SetRetentionDays(days);
    }

    // True only when this exact source is already held as an attachment on its applied purchase AND that
    // attachment verifies intact right now. This is the safety gate shared by auto and manual deletion.
    private bool HasVerifiedAttachmentCopy(PurchaseBillInboxEntry entry)
    {
        // An entry with no recorded hash or no applied purchase id fails without touching the
        // database.
        if (string.IsNullOrWhiteSpace(entry.Sha256) || entry.AppliedPurchaseInvoiceId is not { } purchaseId)
        {
            return false;
        }
        using BillingDbContext db = _factory.CreateDbContext();
        // A fresh context per check, loading only the id and hash of attachments on that purchase
        // invoice.
        var ids = db.DocumentAttachments.AsNoTracking()
            .Where(a => a.EntityType == "PurchaseInvoice" && a.EntityId == purchaseId)
            .Select(a => new { a.Id, a.Sha256 })
            .ToList();
        // The hash compare ignores case, so upper- and lower-case hex match. VerifyIntegrity runs
        // only for attachments whose hash matches, and one passing copy is enough.
        return ids.Any(a => a.Sha256.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase)
                            && _documents.VerifyIntegrity(a.Id).Success);
    }

    /// <summary>Deletes every applied source held past the retention window. Returns how many were removed.</summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken = default)
    {
        var days = RetentionDays;
        // Zero means keep forever, and a negative value also skips the sweep.
        if (days <= 0)
        {
            return 0;
        }
        var candidates = await _inbox.RetentionCandidatesAsync(days, cancellationToken).ConfigureAwait(false);
        var deleted = 0;
        foreach (var entry in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked before the delete call, and the same gate is passed into DeleteSourceAsync
            // for it to use as well.
            if (!HasVerifiedAttachmentCopy(entry))
            {
                continue; // no surviving copy → keep the source; fix the attachment first
            }
            await _inbox.DeleteSourceAsync(
                entry.Id,
                $"Auto cleanup: applied bill older than {days} days, attachment verified",
                HasVerifiedAttachmentCopy,
                cancellationToken).ConfigureAwait(false);
            // Counts each delete call that returned without throwing; an exception stops the loop
            // and propagates.
            deleted++;
        }
        return deleted;
    }

    /// <summary>
    /// Trigger the retention sweep at most once per calendar day — called from the Purchase Inbox.
    /// The gate is persistent (<see cref="PurchaseBillInboxService.LastCleanupLocalDate"/>) and the
    /// date is recorded after every attempt, successful or not, so further visits within one day
    /// do not run the sweep again.
    /// </summary>
    public void RunDailyInBackground()
    {
        // Local calendar date, compared with the persisted date of the last sweep.
        var today = DateTime.Today;
        if (_inbox.LastCleanupLocalDate == today || _inbox.RetentionDays <= 0)
        {
            return;
        }
        // Fire and forget: the caller returns at once, and no exception from the sweep reaches it.
        _ = Task.Run(async () =>
        {
            try
            {
                await RunAsync().ConfigureAwait(false);
            }
            catch
            {
                // A failed sweep deletes nothing further.
            }
            finally
            {
                try
                {
                    // Recorded in finally, so a sweep that throws still counts as today's run and
                    // is not retried until the next day.
                    _inbox.MarkCleanupRan(today);
                }
                catch
                {
                    // Recording the day is best effort.
                }
            }
        });
    }

    /// <summary>Manual per-bill delete: removes this applied source now, same strict safety gate.</summary>
    public async Task<bool> DeleteSourceNowAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The entry is found by scanning the full inbox list for the id.
        var entry = (await _inbox.ListAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(x => x.Id == id);
        // Missing, non-applied or already deleted entries return false without deleting.
        if (entry is null || entry.Status != PurchaseBillInboxStatus.Applied || entry.SourceDeletedAtUtc is not null)
        {
            return false;
        }
        if (!HasVerifiedAttachmentCopy(entry))
        {
            return false;
        }
        // The gate is handed over again so DeleteSourceAsync has the same check available.
        await _inbox.DeleteSourceAsync(id, "Manual: operator deleted the source", HasVerifiedAttachmentCopy, cancellationToken).ConfigureAwait(false);
        return true;
    }
}
