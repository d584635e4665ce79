/*
 * Implements ICloudPurchasePosting as a no-op for an installation without a cloud firm, keeping no
 * state and never reading its arguments, the database context included. The two number requests
 * return a failed Result carrying a fixed message. Every enqueue, cancellation and replacement
 * call returns success. Because no reservation parameter is read, any reservation value, even
 * null, is accepted.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// Purchase invoice posting for an installation not linked to a cloud firm: every queueing
/// operation succeeds and queues nothing, and no cloud number can be leased.
/// </summary>
public sealed class StandalonePurchasePosting : ICloudPurchasePosting
{
    /// <summary>
    /// Never active: a standalone installation has no cloud firm.
    /// </summary>
    public bool IsActive(Meltedex.Billing.Data.BillingDbContext db)
    {
        // The result is constant whatever db holds, since the context is never queried.
        return false;
    }

    /// <summary>
    /// A standalone installation has no firm to lease a number for, so assignment fails.
    /// </summary>
    public Meltedex.Billing.Core.Result<CloudPurchaseNumberReservation> NextNumber(
        Meltedex.Billing.Data.BillingDbContext db,
        Meltedex.Billing.Domain.FinancialYear year)
    {
        // The message text matches the one in NextDebitNoteNumber, so the two failures cannot be
        // told apart by text alone.
        return Meltedex.Billing.Core.Result<CloudPurchaseNumberReservation>.Fail(
            "This installation is not linked to a cloud firm.");
    }

    /// <summary>
    /// Queues nothing: a standalone installation has no cloud firm to sync to.
    /// </summary>
    public Meltedex.Billing.Core.Result Enqueue(
        Meltedex.Billing.Data.BillingDbContext db,
        Meltedex.Billing.Domain.PurchaseInvoice invoice,
        Meltedex.Billing.Domain.FinancialYear year,
        CloudPurchaseNumberReservation reservation)
    {
        // Nothing is added to db, so a later SaveChanges on the same context persists nothing from
        // this call.
        return Meltedex.Billing.Core.Result.Ok();
    }

    /// <summary>
    /// Queues nothing: a standalone installation has no cloud firm to cancel on.
    /// </summary>
    public Meltedex.Billing.Core.Result EnqueueCancellation(
        Meltedex.Billing.Data.BillingDbContext db,
        Meltedex.Billing.Domain.PurchaseInvoice invoice,
        DateOnly cancelledOn,
        string reason)
    {
        // Neither cancelledOn nor reason is checked, so any date or an empty reason still yields
        // Ok.
        return Meltedex.Billing.Core.Result.Ok();
    }

    /// <summary>
    /// Queues nothing: a standalone installation has no cloud firm to sync a replacement to.
    /// </summary>
    public Meltedex.Billing.Core.Result EnqueueReplacement(
        Meltedex.Billing.Data.BillingDbContext db,
        Meltedex.Billing.Domain.PurchaseInvoice original,
        Meltedex.Billing.Domain.PurchaseInvoice replacement,
        Meltedex.Billing.Domain.FinancialYear year,
        CloudPurchaseNumberReservation reservation)
    {
        // Neither invoice is read or changed; original and replacement could even be the same
        // object.
        return Meltedex.Billing.Core.Result.Ok();
    }

    /// <summary>
    /// A standalone installation has no firm to lease a debit note number for, so assignment
    /// fails.
    /// </summary>
    public Meltedex.Billing.Core.Result<CloudPurchaseReturnNumberReservation> NextDebitNoteNumber(
        Meltedex.Billing.Data.BillingDbContext db,
        Meltedex.Billing.Domain.FinancialYear year)
    {
        // The failure comes back as a Result value rather than an exception.
        return Meltedex.Billing.Core.Result<CloudPurchaseReturnNumberReservation>.Fail(
            "This installation is not linked to a cloud firm.");
    }

    /// <summary>
    /// Queues nothing: a standalone installation has no cloud firm to sync to.
    /// </summary>
    public Meltedex.Billing.Core.Result EnqueueReturn(
        Meltedex.Billing.Data.BillingDbContext db,
        Meltedex.Billing.Domain.DebitNote note,
        Meltedex.Billing.Core.RefundMode refundMode,
        Meltedex.Billing.Domain.FinancialYear year,
        CloudPurchaseReturnNumberReservation reservation)
    {
        // refundMode is ignored, so every refund mode gives the same Ok.
        return Meltedex.Billing.Core.Result.Ok();
    }

    /// <summary>
    /// Queues nothing: a standalone installation has no cloud firm to cancel a debit note on.
    /// </summary>
    public Meltedex.Billing.Core.Result EnqueueReturnCancellation(
        Meltedex.Billing.Data.BillingDbContext db,
        Meltedex.Billing.Domain.DebitNote note,
        DateOnly cancelledOn,
        string reason)
    {
        // The note is left unchanged and no cancellation row is queued, mirroring
        // EnqueueCancellation.
        return Meltedex.Billing.Core.Result.Ok();
    }
}
