/*
 * The cloud's answer to a year-end close: the year it closed and, when the close posted a
 * closing journal, that journal's number.
 */
namespace Meltedex.Billing.Services;

public sealed record YearEndCloseResponse(string Label, string? JournalNumber);
