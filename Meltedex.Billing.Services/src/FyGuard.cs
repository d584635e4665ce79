/*
 * Validates a document date against the active financial year and returns the first failure as a
 * bilingual English/Hindi message. The checks run in a fixed order: no year, closed year, date
 * outside the year, date inside the GST-locked period, and then a future date.
 */
namespace Meltedex.Billing.Services;

using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

internal static class FyGuard
{
    /// <summary>A financial-year date as dd-MM-yyyy, for the English↔Hindi messages.</summary>
    private static string D(DateTime d) => d.ToString("dd-MM-yyyy");

    public static Result Check(FinancialYear? fy, DateTime date,
        DateTime? booksLockedUpto = null, DateTime? today = null)
    {
        if (fy is null) return Result.Fail("No active financial year.");
        if (fy.IsLocked) return Result.Fail("This year is closed. Please start the new year from Tools.\nयह साल बंद हो चुका है। Tools से नया साल शुरू करें।");
        // Time of day is ignored, and both ends of the year are inclusive.
        if (date.Date < fy.StartDate.Date || date.Date > fy.EndDate.Date)
            return Result.Fail($"Date must be within FY {fy.Label} ({D(fy.StartDate)} to {D(fy.EndDate)}).\nतारीख चालू साल के अंदर होनी चाहिए।");
        // GST books locked to the end of the last FILED month — a date inside a filed month is back-dated
        // and would silently change a GSTR-1/GSTR-3B already on record.
        if (booksLockedUpto.HasValue && date.Date <= booksLockedUpto.Value.Date)
            return Result.Fail($"Books are locked till {D(booksLockedUpto.Value)} (GST filed) — entries on or before that date are frozen.\nबही {D(booksLockedUpto.Value)} तक लॉक है — Tools से बदलें।");
        // Future-date guard: no bill may date after today. Applies only once today has reached the
        // start of the FY.
        if (today is { } t && t.Date >= fy.StartDate.Date && date.Date > t.Date)
            return Result.Fail($"This document is dated {D(date)}, which is after today ({D(t)}). "
                + "A bill cannot be raised for a sale that has not happened yet.\nआगे की तारीख का बिल नहीं बन सकता।");
        // This is reached only when every check above has passed.
        return Result.Ok();
    }
}
