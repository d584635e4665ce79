/*
 * Defines the two reservation records, each pairing a number from a cloud series with a sync id,
 * series assignment and device, and a publisher for installations not linked to the cloud. The
 * publisher reports itself inactive and fails both number requests with the same message. Every
 * enqueue method returns success without reading or writing the context or its arguments.
 */
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// A sales-number reservation: a number allocated within a cloud series, together with the invoice's
/// sync id, the series assignment it came from and the device it was issued to.
/// </summary>
public sealed record CloudSalesNumberReservation(string Number, Guid InvoiceSyncId, Guid SeriesAssignmentId, Guid DeviceId);

/// <summary>
/// The cloud-credit-note–number reservation: same shape as <see cref="CloudSalesNumberReservation"/>,
/// keyed by the credit note's sync id.
/// </summary>
public sealed record CloudReturnNumberReservation(string Number, Guid NoteSyncId, Guid SeriesAssignmentId, Guid DeviceId);

/// <summary>
/// The standalone (cloud-unlinked) sales publisher: <see cref="IsActive"/> is false, number requests
/// fail and every write no-ops, so an unlinked installation behaves exactly as before.
/// </summary>
public sealed class StandaloneSalesPosting : ICloudSalesPosting
{
    /// <summary>
    /// Always false whatever context is passed, so the database is never consulted.
    /// </summary>
    public bool IsActive(BillingDbContext db) => false;

    /// <summary>
    /// Fails instead of returning a placeholder, so this class never produces a reservation of its
    /// own.
    /// </summary>
    public Result<CloudSalesNumberReservation> NextNumber(BillingDbContext db, FinancialYear year) =>
        Result<CloudSalesNumberReservation>.Fail("This installation is not linked to a cloud firm.");

    /// <summary>
    /// Returns success without touching the invoice, context or reservation; nothing is queued.
    /// </summary>
    public Result Enqueue(BillingDbContext db, SalesInvoice invoice, Company company, FinancialYear year,
        CloudSalesNumberReservation reservation) => Result.Ok();

    /// <summary>
    /// Same no-op success for cancellations; the date and reason are ignored.
    /// </summary>
    public Result EnqueueCancellation(BillingDbContext db, SalesInvoice invoice, DateOnly cancelledOn, string reason) =>
        Result.Ok();

    public Result EnqueueReplacement(BillingDbContext db, SalesInvoice original, SalesInvoice replacement,
        Company company, FinancialYear year, CloudSalesNumberReservation reservation) => Result.Ok();

    /// <summary>
    /// The receipt moves are ignored too, so this behaves exactly like EnqueueReplacement.
    /// </summary>
    public Result EnqueueReplacementV2(BillingDbContext db, SalesInvoice original, SalesInvoice replacement,
        Company company, FinancialYear year, CloudSalesNumberReservation reservation,
        System.Collections.Generic.IReadOnlyList<ReceiptMoveV1> receiptMoves) => Result.Ok();

    /// <summary>
    /// Fails with the same message as NextNumber.
    /// </summary>
    public Result<CloudReturnNumberReservation> NextCreditNoteNumber(BillingDbContext db, FinancialYear year) =>
        Result<CloudReturnNumberReservation>.Fail("This installation is not linked to a cloud firm.");

    /// <summary>
    /// Refund mode and reservation are ignored and success is returned.
    /// </summary>
    public Result EnqueueReturn(BillingDbContext db, CreditNote note, RefundMode refundMode, FinancialYear year,
        CloudReturnNumberReservation reservation) => Result.Ok();

    public Result EnqueueReturnCancellation(BillingDbContext db, CreditNote note, DateOnly cancelledOn, string reason) =>
        Result.Ok();
}
