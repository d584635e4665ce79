/*
 * Holds optional string lists grouped by kind, such as parties, items and amounts; each list
 * defaults to null when omitted.
 */
namespace Meltedex.Billing.Contracts;

public sealed record AskMentions(
    IReadOnlyList<string>? Parties = null,
    IReadOnlyList<string>? Items = null,
    IReadOnlyList<string>? Documents = null,
    IReadOnlyList<string>? Amounts = null,
    IReadOnlyList<string>? ExpenseHeads = null,
    IReadOnlyList<string>? Categories = null,
    IReadOnlyList<string>? Users = null);
