/*
 * Supplies an ICloudPurchaseOrderSync that does no online work (its number-reservation record
 * stands in CloudPurchaseOrderSync.cs). It reports itself inactive, refuses every number request,
 * and reports success for snapshots without doing anything with them.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Null implementation used when the installation is not linked to the cloud.</summary>
public sealed class StandalonePurchaseOrderSync : ICloudPurchaseOrderSync
{
    public bool IsActive(BillingDbContext db) => false;

    /// <summary>
    /// Always fails, so no number can come from this class.
    /// </summary>
    public Result<CloudPurchaseOrderNumberReservation> NextNumber(BillingDbContext db, FinancialYear year)
        => Result<CloudPurchaseOrderNumberReservation>.Fail("This installation is not linked to a cloud firm.");

    public Result EnqueueSnapshot(
        BillingDbContext db, PurchaseOrder order, FinancialYear year,
        long expectedRevision, CloudPurchaseOrderNumberReservation? reservation = null)
        => Result.Ok();
}
