/*
 * What TransactionMessageSender.SendAsync reports for one saved document: whether its WhatsApp
 * message went out, was not due, failed before it reached the outbox or was kept there for a
 * retry, with the line the screen shows for it (empty when nothing is to be shown).
 */
namespace Meltedex.Billing.UI.Common;

public enum TransactionMessageDeliveryState
{
    Sent,
    Skipped,
    FailedBeforeQueue,
    QueuedForRetry,
}

public sealed record TransactionMessageSendResult(TransactionMessageDeliveryState State, string Message);
