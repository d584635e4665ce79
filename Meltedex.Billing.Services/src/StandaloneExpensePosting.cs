/*
 * Meets the ICloudExpensePosting contract for a desktop with no cloud link, so expense code can
 * call the posting hooks without checking for a link. IsActive always reports false, and every
 * enqueue method ignores its arguments and returns success.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// The always-standalone direct-cash-expense posting, for a desktop with no
/// sign-in state at all. There is no firm link to queue behind, so every
/// method is a successful no-op.
/// </summary>
public sealed class StandaloneExpensePosting : ICloudExpensePosting
{
    /// <summary>
    /// Always false, whatever the database holds.
    /// </summary>
    public bool IsActive(BillingDbContext db) => false;

    /// <summary>
    /// The database context, entry and payment parts are not touched, so nothing is added or saved.
    /// </summary>
    public Result EnqueueExpenseCreate(
        BillingDbContext db,
        ExpenseEntry entry,
        IReadOnlyList<AccountPaymentPart> paymentParts) => Result.Ok();

    public Result EnqueueExpensePayment(
        BillingDbContext db,
        ExpensePayment payment,
        IReadOnlyList<AccountPaymentPart> paymentParts) => Result.Ok();

    public Result EnqueueExpenseCancel(
        BillingDbContext db,
        ExpenseEntry entry,
        string reason,
        DateTime cancelledOn) => Result.Ok();

    /// <summary>
    /// Cancellation reason and date are dropped, the same as in the other enqueue methods.
    /// </summary>
    public Result EnqueueExpensePaymentCancel(
        BillingDbContext db,
        ExpensePayment payment,
        string reason,
        DateTime cancelledOn) => Result.Ok();
}
