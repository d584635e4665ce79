using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>One row of the day's bill list.</summary>
public sealed record DayBillRow(
    int Id,
    string Number,
    DateTime CreatedAt,
    string Party,
    decimal Total,
    decimal Due,
    InvoiceStatus Status,
    string? ReplacedBy,
    string PaidBy = "")
{
    /// <summary>Closed bills cannot be amended or cancelled-and-replaced.</summary>
    public bool Closed => Status != InvoiceStatus.Active || ReplacedBy is not null;
}
