/*
 * Defines the records a day book report is built from: an entry with its ledger lines, one day's
 * cash position, and the figure line for a day or month. An entry's status drives two derived
 * values. One decides whether the entry counts in the figures, which drops ReplacedBy and
 * Cancelled. The other picks the link note, filled from LinkNumber and LinkDate.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>Where an entry stands after it has been recorded.</summary>
public enum DayBookStatus
{
    /// <summary>A normal entry that counts in the figures.</summary>
    Posted,

    /// <summary>Edited in place. Kept as written, re-keyed from the sheets.</summary>
    Replaces,

    /// <summary>The earlier copy of an entry that was edited in place.</summary>
    ReplacedBy,

    /// <summary>Undone in full on the day it was made.</summary>
    Cancelled,

    /// <summary>Undone in full on a later day. The spent number is kept.</summary>
    CancelledLater,

    /// <summary>Replaced on a later day.</summary>
    ReplacedLater,

    /// <summary>An entry that undoes another one.</summary>
    Cancellation,
}

/// <summary>One business entry shown in a day book, with the ledger lines under it.</summary>
public sealed record DayBookEntry(
    VoucherType Type,
    int DocumentId,
    string Number,
    DateTime Date,
    string Name,
    decimal Amount,
    decimal MoneyIn,
    decimal MoneyOut,
    DayBookStatus Status,
    string? LinkNumber,
    DateTime? LinkDate,
    IReadOnlyList<DayBookLine> Lines)
{
    /// <summary>Whether this entry shows in the day's figures.</summary>
    public bool Counts => Status is not (DayBookStatus.ReplacedBy or DayBookStatus.Cancelled);

    /// <summary>
    /// Like the init-only properties below, it keeps its default unless set in an object
    /// initializer, and it still takes part in the record's value equality.
    /// </summary>
    public int OpenId { get; init; }

    /// <summary>That the entry posted nothing to the ledger: a quotation or a proforma.</summary>
    public bool StockOnly { get; init; }

    /// <summary>How much the entry moved, in the unit it is printed in — "12 Nos", "4.000 Kgs". Null for cash.</summary>
    public string? Quantity { get; init; }

    /// <summary>
    /// Free text kept apart from Link, which is computed from Status alone and never reads this
    /// value.
    /// </summary>
    public string? Note { get; init; }

    /// <summary>The entries made under this one, when the list is grouped into a tree.</summary>
    public IReadOnlyList<DayBookEntry> Children { get; init; }

    /// <summary>What the note beside the number on the sheets says — "Replaces", "Cancelled later".</summary>
    public string? Link => Status switch
    {
        DayBookStatus.Replaces        => $"Replaces {LinkNumber}",
        DayBookStatus.ReplacedBy      => $"Replaced by {LinkNumber}",
        DayBookStatus.Cancelled       => "Cancelled",
        DayBookStatus.CancelledLater  => $"Cancelled {Day(LinkDate)}",
        DayBookStatus.ReplacedLater   => $"Replaced by {LinkNumber} on {Day(LinkDate)}",
        DayBookStatus.Cancellation    => $"Cancels the entry of {Day(LinkDate)}",
        _                            => null,
    };

    /// <summary>
    /// Invariant culture keeps the month name the same on every machine, giving a two-digit day,
    /// short English month and four-digit year. A missing date yields an empty string, so the note
    /// ends after its fixed words.
    /// </summary>
    private static string Day(DateTime? date) => date?.ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "";
}

/// <summary>The running cash position of one day.</summary>
public sealed record DayBookDay(DateTime Date, int Entries, decimal MoneyIn, decimal MoneyOut, decimal BookCash);

/// <summary>The figure line under a day's transactions — what the books did, for the day and for the month so far.</summary>
public sealed record DayBookFigures(
    decimal SalesBilled, int SalesBills, int SalesUndone,
    decimal PurchasesBilled, int PurchaseBills,
    decimal ReceivedCash, decimal ReceivedBank, decimal PaidCash, decimal PaidBank,
    int StockOnlyEntries)
{
    /// <summary>
    /// Computed on each read rather than stored, so it always matches its parts: 1,200 cash and 800
    /// bank give 2,000.
    /// </summary>
    public decimal Received => ReceivedCash + ReceivedBank;

    /// <summary>
    /// Worked the same way as Received: 300 cash and 450 bank give 750.
    /// </summary>
    public decimal Paid => PaidCash + PaidBank;
}
