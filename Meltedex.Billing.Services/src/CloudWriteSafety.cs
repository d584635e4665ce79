/*
 * A gate for accounting writes that do not synchronize. It returns a failed Result naming the
 * operation when the firm counts as operating in Cloud mode, and success otherwise. A committed
 * cutover record makes the firm count as operational before the live-mode check is even asked.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services
{
    /// <summary>
    /// The shared safety gate for accounting controls that do not synchronize in Cloud mode.
    /// </summary>
    public static class CloudWriteSafety
    {
        /// <summary>
        /// Fails, with nothing saved, when the firm is operating in Cloud mode.
        /// </summary>
        public static Result EnsureSupported(BillingDbContext db, CloudUnsupportedWrite operation)
        {
            // A null context throws instead of being read as standalone and allowed through.
            ArgumentNullException.ThrowIfNull(db);
            // Label is only reached on the failing path, so an unmapped operation throws only for
            // a firm that is operating in Cloud mode.
            if (!IsOperationalCloudFirm(db)) return Result.Ok();
            return Result.Fail($"{Label(operation)} is temporarily unavailable in Cloud mode because this operation does not synchronize yet. No changes were saved. You can continue using supported billing, returns, receipts, payments and journals offline; this restriction does not apply to the standalone edition.");
        }

        /// <summary>
        /// True once a cutover has been committed, or when the firm is live in Cloud mode.
        /// </summary>
        public static bool IsOperationalCloudFirm(BillingDbContext db)
        {
            // Only existence is tested, so no entities are tracked. Any one committed cutover is
            // enough, whatever other cutover rows exist.
            if (db.CloudCutovers.AsNoTracking().Any(x => x.State == CloudCutoverState.Active)) return true;
            return CloudFirmMode.IsLive(db);
        }

        /// <summary>
        /// Every CloudUnsupportedWrite value needs an entry here. An unlisted value throws
        /// ArgumentOutOfRangeException instead of producing a message.
        /// </summary>
        private static string Label(CloudUnsupportedWrite operation) => operation switch
        {
            CloudUnsupportedWrite.Expense => "Expense posting",
            CloudUnsupportedWrite.StockAdjustment => "Manual stock adjustment",
            CloudUnsupportedWrite.StockCount => "Physical stock reconciliation",
            CloudUnsupportedWrite.ItcReversal => "ITC-reversal posting",
            CloudUnsupportedWrite.Production => "Production posting",
            CloudUnsupportedWrite.YearEnd => "Year-end close/reopen",
            CloudUnsupportedWrite.SampleData => "Sample-data loading",
            CloudUnsupportedWrite.MasterDeletion => "Permanent master deletion",
            _ => throw new ArgumentOutOfRangeException(nameof(operation), operation, null)
        };
    }
}
