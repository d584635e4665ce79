/*
 * Immutable records carry the mobile day-book data. Each entry nests further entries of its own
 * type through Children, so a day's list forms a tree. A detail record groups titled sections of
 * items alongside separate row lists for totals, money and history.
 */
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// A flattened "day book" row for the mobile Reporting Day Book.
/// </summary>
public sealed record MobileDayBookEntry(
    int Type,
    int DocumentId,
    string Number,
    DateOnly Date,
    string Name,
    DecimalText Amount,
    DecimalText MoneyIn,
    DecimalText MoneyOut,
    string Status,
    bool Counts,
    string? Link,
    string? Note,
    bool StockOnly,
    string Quantity,
    IReadOnlyList<MobileDayBookEntry> Children);

/// <summary>
/// Drill-down detail for a single day book event (summary, breakdown,
/// money legs and stock line).
/// </summary>
public sealed record MobileDayBookDetail(
    string? Title,
    string? Subtitle,
    string? Badge,
    string BadgeTone,
    IReadOnlyList<MobileDayBookDetailSection> Sections,
    IReadOnlyList<MobileDayBookDetailRow> Totals,
    IReadOnlyList<MobileDayBookDetailRow> Money,
    string? StockLine,
    IReadOnlyList<MobileDayBookDetailRow> History,
    string? NoMoney);

/// <summary>
/// Pairs a heading with its items, and nothing here stops Items from being empty.
/// </summary>
public sealed record MobileDayBookDetailSection(
    string Title,
    IReadOnlyList<MobileDayBookDetailItem> Items);
