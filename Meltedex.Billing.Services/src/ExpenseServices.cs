/*
 * Shapes expense-book data for display and entry. ExpenseRow is one bill with its paid and balance
 * figures, and it works out for itself whether it is overdue. ExpenseTypePresets holds a fixed
 * starter list of expense types, each paired with a Hindi label and a flag that chooses between
 * the two expense groups.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>One bill / voucher in the expense book; overdue while a balance is left past its due date.</summary>
public sealed record ExpenseRow(
    int Id,
    string Number,
    DateTime Date,
    string ExpenseType,
    string Vendor,
    string BillNumber,
    decimal Total,
    decimal Paid,
    decimal Balance,
    DateTime? DueDate,
    bool ClaimInputTax,
    InvoiceStatus Status,
    string Note,
    int PartyLedgerId = 0)
{
    /// <summary>
    /// Overdue needs all four tests to hold. Any status other than Active is never overdue, and a
    /// balance of 0.005 or less counts as settled. The due date is compared by date alone, so a
    /// bill due today turns overdue only tomorrow. For example, an Active bill with a balance of 10
    /// that fell due yesterday is overdue, while the same bill with a balance of 0.004 is not.
    /// </summary>
    public bool IsOverdue => Status == InvoiceStatus.Active && Balance > 0.005m && DueDate.HasValue && DueDate.Value.Date < DateTime.Today;
}

/// <summary>Quick-entry defaults for a new expense type.</summary>
public static class ExpenseTypePresets
{
    public const string DirectGroup = "Direct Expenses";
    public const string IndirectGroup = "Indirect Expenses";

    /// <summary>
    /// true maps to "Direct Expenses" and false to "Indirect Expenses". No other group name can
    /// come back from here.
    /// </summary>
    public static string GroupFor(bool direct) => direct ? DirectGroup : IndirectGroup;

    /// <summary>The full preset list, each with its Hindi label.</summary>
    public static readonly IReadOnlyList<Preset> All =
    [
        new("Shop Rent", "दुकान किराया", false),
        new("Electricity", "बिजली", false),
        new("Salary & Wages", "वेतन और मजदूरी", false),
        new("Fuel & Travel", "ईंधन और यात्रा", false),
        new("Repairs & Maintenance", "मरम्मत", false),
        new("Telephone & Internet", "फोन और इंटरनेट", false),
        new("Delivery & Courier", "डिलीवरी और कुरियर", true),
        new("Loading & Freight", "माल भाड़ा", true),
        new("Professional Fees", "पेशेवर फीस", false),
        new("Bank Charges", "बैंक शुल्क", false),
        new("Office & Shop Supplies", "दुकान का सामान", false),
        new("Marketing & Advertising", "प्रचार", false)
    ];

    /// <summary>
    /// Direct is the flag that GroupFor takes. Only the delivery and freight presets set it to
    /// true.
    /// </summary>
    public sealed record Preset(string Name, string Hindi, bool Direct);
}
