using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// One calendar day's running cash position — the Day Book contract.
///
/// <para>This is the day page one opens more often than any other: <i>"how did my money move
/// today?"</i> Where the cash call and the dashboard answer for today alone, this answers for
/// whichever span the owner asked for, no matter how many months that is. Where the span starts
/// before the earliest day the client's book is trusted for, <see cref="HistoryStartsOn"/> and
/// <see cref="StartsBeforeHistory"/> say so, so the page can say "from <date>" instead of quietly
/// presenting partial history as whole.</para>
///
/// <para>This is, exactly, today's mobile Day Book screen answering its [From, To] question for a
/// span rather than for a day — the span can be everything the client's book holds. Two questions
/// about money, in the words the owner learned on the desktop product: what was <i>done</i> —
/// billed — and what was <i>accounted</i> — recorded. "Received" reflects what the client
/// recorded; anything billed against a ledger shows as what it is, not as though the money has
/// moved.</para>
///
/// <para>One 200 when there is nothing — a quiet day is data, not an error.</para>
/// </summary>
public sealed record MobileDayBookResponse(
    /// <summary>The span asked for, as given.</summary>
    DateOnly From,
    DateOnly To,
    /// <summary>
    /// The earliest day the client's book can be trusted for — the day the mobile opening-balance
    /// checkpoint sits on — or null when the book holds no checkpoint at all, in which case no
    /// opening balance can be claimed for any day in the span.
    /// </summary>
    DateOnly? HistoryStartsOn,
    /// <summary>
    /// True when From is before <see cref="HistoryStartsOn"/>. When true, no day in the span
    /// carries a running balance at all — null, never a fabricated zero.
    /// </summary>
    bool StartsBeforeHistory,
    /// <summary>The span's totals, and the health counters that frame them.</summary>
    MobileDayBookFigures Figures,
    /// <summary>Every calendar day of the span, in order ascending. Never paged.</summary>
    IReadOnlyList<MobileDayBookDay> Days,
    /// <summary>The span's entries, one page of them — newest first.</summary>
    IReadOnlyList<MobileDayBookEntry> Entries,
    /// <summary>How many entries the span holds in all.</summary>
    int Total,
    /// <summary>
    /// Entries skipped before this page — not a page number, so the page's links (first, next,
    /// previous, last) work, and the page can say "showing X to Y of Z".
    /// </summary>
    int Offset,
    /// <summary>The most entries one page holds — entries only, Days and Figures ride on every
    /// page, so the navigation has something to keep.</summary>
    int PageSize,
    /// <summary>
    /// The client's cash in hand the day before From, running forward from the checkpoint by
    /// money-in less money-out; null where <see cref="StartsBeforeHistory"/> is true.
    /// </summary>
    DecimalText BookCashOpening,
    /// <summary>The client's cash in hand after the last day of the span, when everything recorded is taken in.</summary>
    DecimalText BookCashClosing);

/// <summary>
/// The span's money in the two client-book ways plus the health counters that frame it — the same
/// shape as the desktop product's day report: what got worked out while this phone was not looking.
/// Bill counts are bills and nothing else. Blank transactions are not in them at all; they never
/// happened.
/// </summary>
public sealed record MobileDayBookFigures(
    /// <summary>Done — what the span's sale bills and challans come to.</summary>
    DecimalText SalesBilled,
    /// <summary>How many of them are bills. Delivery challans are why this isn't just number of billed entries.</summary>
    int SalesBills,
    /// <summary>Sales undone within the span — each one reversed. They are in neither Done nor Received.</summary>
    int SalesUndone,
    /// <summary>Done — what the span's purchase bills and intakes come to.</summary>
    DecimalText PurchasesBilled,
    /// <summary>How many of them are bills.</summary>
    int PurchaseBills,
    /// <summary>
    /// Received — money the client recorded against a bill, against nothing, or against a named
    /// ledger.
    /// </summary>
    DecimalText ReceivedCash,
    DecimalText ReceivedBank,
    /// <summary>
    /// Paid — the same, the other way. The paid pair are every voucher but a Receipt, ledger or
    /// none.
    /// </summary>
    DecimalText PaidCash,
    DecimalText PaidBank,
    /// <summary>Stock movements recorded without a party — counted in the page, never in the money.</summary>
    int StockOnlyEntries);

/// <summary>
/// What one calendar day of the span amounted to — arithmetic over the same money columns as
/// <see cref="MobileDayBookFigures"/>, per day. A day nobody worked is all zeros, never absent.
/// </summary>
public sealed record MobileDayBookDay(
    DateOnly Date,
    /// <summary>How many entries the day holds.</summary>
    int Entries,
    DecimalText MoneyIn,
    DecimalText MoneyOut,
    /// <summary>
    /// The client's cash in hand at the close of this day, when everything recorded is taken in;
    /// null where the span starts before the history the book is trusted for. Signed, so a day
    /// whose recorded ledger movements total below zero reads as exactly what it is.
    /// </summary>
    DecimalText BookCash);
