/*
 * Sends outbox messages through the connector. One message is sent at a time per service, so a
 * message the screen sends and one the background pass picks up never go out twice. A message is
 * sent only while its recipient's consent stands; a sent one records the connector's message id.
 * A failed send is marked Failed with the connector's reason and, while the failure is transient
 * and attempts remain, a time for the background pass to try again, a little later after each
 * attempt.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed partial class WhatsAppMessagingService
{
    private readonly SemaphoreSlim _dispatchGate = new(1, 1);

    /// <summary>Sends one queued or failed message now.</summary>
    public async Task<Result> DispatchAsync(int messageId, CancellationToken cancellationToken = default)
    {
        if (!LicenseRuntime.CanWrite) return Result.Fail("Transaction messages cannot be sent while the licence is read-only.");
        await _dispatchGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await SendOneAsync(messageId, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _dispatchGate.Release();
        }
    }

    /// <summary>
    /// Sends up to <paramref name="take"/> due messages, oldest due first, created at or after
    /// <paramref name="createdSince"/> when one is given; returns how many went out.
    /// </summary>
    private async Task<int> DispatchDueCoreAsync(int take, DateTime? createdSince, CancellationToken cancellationToken)
    {
        List<int> due;
        await using (var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
        {
            var now = DateTime.UtcNow;
            due = await db.WhatsAppOutboxMessages.AsNoTracking()
                .Where(x => (x.Status == WhatsAppOutboxStatus.Queued
                             || x.Status == WhatsAppOutboxStatus.Failed && x.NextAttemptAt != null && x.AttemptCount < MaxAttempts)
                            && (x.NextAttemptAt == null || x.NextAttemptAt <= now)
                            && (createdSince == null || x.CreatedAt >= createdSince))
                .OrderBy(x => x.NextAttemptAt).ThenBy(x => x.Id)
                .Select(x => x.Id)
                .Take(Math.Clamp(take, 1, 100))
                .ToListAsync(cancellationToken).ConfigureAwait(false);
        }

        var sent = 0;
        foreach (var id in due)
        {
            if ((await DispatchAsync(id, cancellationToken).ConfigureAwait(false)).Success) sent++;
        }
        return sent;
    }

    private async Task<Result> SendOneAsync(int messageId, CancellationToken cancellationToken)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var message = await db.WhatsAppOutboxMessages.SingleOrDefaultAsync(x => x.Id == messageId, cancellationToken)
            .ConfigureAwait(false);
        if (message is null) return Result.Fail("Message was not found.");
        if (message.Status == WhatsAppOutboxStatus.Sent) return Result.Ok();
        if (message.Status is not (WhatsAppOutboxStatus.Queued or WhatsAppOutboxStatus.Failed))
            return Result.Fail("This message can no longer be sent.");

        if (!await db.WhatsAppConsents.AnyAsync(x => x.NormalizedPhone == message.RecipientPhone && x.IsOptedIn, cancellationToken)
                .ConfigureAwait(false))
        {
            message.Status = WhatsAppOutboxStatus.SkippedNoConsent;
            message.LastError = "Recipient opted out.";
            message.NextAttemptAt = null;
            message.ModifiedAt = DateTime.Now;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return Result.Fail(message.LastError);
        }

        var fileName = string.IsNullOrWhiteSpace(message.AttachmentPath)
            ? null
            : FriendlyAttachmentFileName(message.AttachmentMode, message.DocumentNumber, message.AttachmentPath);
        WhatsAppBridgeSendResult result;
        try
        {
            result = await _bridge.SendAsync(new WhatsAppBridgeSendRequest(message.RecipientPhone, message.MessageText,
                message.AttachmentPath, message.ClientRequestId.ToString("N"), fileName), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                       or OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            result = new WhatsAppBridgeSendResult(false, Error: "The local WhatsApp connector is unavailable: " + ex.Message);
        }

        message.AttemptCount++;
        message.ModifiedAt = DateTime.Now;
        if (result.Success)
        {
            message.Status = WhatsAppOutboxStatus.Sent;
            message.SentAt = DateTime.Now;
            message.ProviderMessageId = result.MessageId is null ? null : Limit(result.MessageId, 200);
            message.LastError = null;
            message.NextAttemptAt = null;
        }
        else
        {
            message.Status = WhatsAppOutboxStatus.Failed;
            message.LastError = string.IsNullOrWhiteSpace(result.Error) ? "Message was not sent." : Limit(result.Error, 1000);
            message.NextAttemptAt = result.IsTransient && message.AttemptCount < MaxAttempts
                ? DateTime.UtcNow.Add(BackoffFor(message.AttemptCount))
                : null;
        }
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        if (!result.Success) return Result.Fail(message.LastError!);
        _audit.Log("Send", "WhatsAppMessage", message.DocumentNumber, message.RecipientPhone);
        return Result.Ok();
    }
}
