/*
 * Checks whether a document number was recorded as a voided exception for a given document type
 * and financial year, so callers can refuse it with the shared code and message.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

// One code, so every place that refuses a voided number reports it the same way.
public static class MobileDocumentNumberVoids
{
    public const string Code = "NUMBER_VOIDED";
    public const string Message = Code + ": That number was recorded as unused and void, so no document may carry it.";

    /// <summary>
    /// Matches only Void exceptions, with all three keys equal. The number is compared exactly as
    /// given, so the same number in another year or document type is not blocked.
    /// </summary>
    public static bool IsVoid(BillingDbContext db, VoucherType documentType, int financialYearId, string number) =>
        db.MobileDocumentNumberExceptions.Any(x =>
            x.Type == MobileDocumentNumberExceptionType.Void
            && x.DocumentType == documentType
            && x.FinancialYearId == financialYearId
            && x.DocumentNumber == number);
}
