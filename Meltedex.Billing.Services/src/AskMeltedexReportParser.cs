/*
 * Carries a report question's parse outcome, matched only when a query is present, plus the phrase
 * list for each intent.
 */
namespace Meltedex.Billing.Services;

public sealed record AskMeltedexReportParseResult(string Code, AskDalrovioQuery Query = null)
{
    public bool Matched => Query is not null;
}

public sealed record AskMeltedexReportIntentDefinition(AskDalrovioIntent Intent, IReadOnlyList<string> Phrases);
