/*
 * Immutable records carry one Day Book page back to a caller: the page's entries with Total and
 * Offset for paging, the day list, money and book-cash totals, and optional Figures that stay null
 * unless passed. Detail-pane rows, item lines and sections hold display text, and a row may carry
 * a DayBookGoTo naming the voucher type, id and date to open.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// The Day Book — every transaction entered on one day consolidated into a single chronological, read-only
/// ledger. It is NOT a voucher and never touches the ledgers.
/// </summary>
public sealed record DayBookResult(
    IReadOnlyList<DayBookEntry> Entries,
    int Total,
    int Offset,
    IReadOnlyList<DayBookDay> Days,
    decimal MoneyIn,
    decimal MoneyOut,
    decimal BookCashOpening,
    decimal BookCashClosing,
    DayBookFigures? Figures = null);

/// <summary>
/// Where a detail-pane row navigates to (a 'View Full Details' click).
/// </summary>
public sealed record DayBookGoTo(VoucherType Type, int Id, DateTime Date);

/// <summary>
/// One label/value row for the detail-pane preview. [Tone] carries an optional accent.
/// </summary>
public sealed record DayBookDetailRow(string Label, string Value, bool Strong = false, string? Tone = null)
{
    /// <summary>
    /// Not a positional parameter, so it is set with an object initializer and stays null when none
    /// is given.
    /// </summary>
    public DayBookGoTo? GoTo { get; init; }
}

/// <summary>One line of a DayBookDetailSection table.</summary>
public sealed record DayBookDetailItem(
    string Name, string? Quantity, string? Rate, string? Gst, string Amount)
{
    /// <summary>
    /// Set only through an initializer and null when omitted. Like Quantity, Rate and Gst it is a
    /// string, not a number.
    /// </summary>
    public string? Discount { get; init; }
}

/// <summary>A headed list of detail items.</summary>
public sealed record DayBookDetailSection(string Title, IReadOnlyList<DayBookDetailItem> Items);
