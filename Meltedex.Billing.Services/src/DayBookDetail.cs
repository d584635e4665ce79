namespace Meltedex.Billing.Services;

/// <summary>
/// Detail for one day-book "register" line — everything the book-keeper
/// needs to interrogate a figure: what the line is, the rows behind it,
/// its totals and the money entries that make it up.
/// </summary>
public sealed record DayBookDetail(
    string Title,
    string Subtitle,
    string Badge,
    string BadgeTone,
    IReadOnlyList<DayBookDetailSection> Sections,
    IReadOnlyList<DayBookDetailRow> Totals,
    IReadOnlyList<DayBookDetailRow> Money,
    string StockLine,
    IReadOnlyList<DayBookDetailRow> History,
    string? NoMoney = null,
    bool AccountsFirst = false);
