/*
 * Report rows work out their ageing from DateTime.Today each time they are read, so the same row
 * can move to a later bucket on another day.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services;

public record OutstandingRow(
    string Number,
    DateTime Date,
    string Party,
    decimal Total,
    decimal Paid,
    decimal Balance,
    DateTime DueDate = default,
    int LedgerId = 0,
    int InvoiceId = 0)
{
    /// <summary>Days between Date and today (ageing in days).</summary>
    public int DaysOld => (int)(DateTime.Today - Date.Date).TotalDays;

    /// <summary>Days past due (DueDate if set, otherwise Date). 0 if not overdue.</summary>
    public int DaysOverdue
    {
        get
        {
            // An unset DueDate is default(DateTime), so the document date is used instead; both
            // are cut to midnight so the time of day never shifts the count.
            var refDate = DueDate != default ? DueDate.Date : Date.Date;
            var overdue = (int)(DateTime.Today - refDate).TotalDays;
            // A future due date gives 0 rather than a negative count; a date due 3 days ago gives
            // 3, which Bucket places in 0-30.
            return Math.Max(0, overdue);
        }
    }

    /// <summary>True if this document is past its due-date reference.</summary>
    public bool IsOverdue => DaysOverdue > 0;

    /// <summary>True if due exactly today.</summary>
    public bool IsDueToday
    {
        get
        {
            var ref_ = DueDate != default ? DueDate.Date : Date.Date;
            // Because IsOverdue is false here, the reference date is never before today, so this
            // holds only when it is exactly today.
            return !IsOverdue && ref_ <= DateTime.Today;
        }
    }

    /// <summary>Bucket classification: "Due Today", "0-30", "31-60", "61-90", "90+", or "Not Due" if not yet due.</summary>
    public string Bucket => !IsOverdue ? (IsDueToday ? "Due Today" : "Not Due") :
        DaysOverdue <= 30 ? "0-30" :
        DaysOverdue <= 60 ? "31-60" :
        DaysOverdue <= 90 ? "61-90" : "90+";
}

public record BillAllocation(int InvoiceId, decimal Amount);
