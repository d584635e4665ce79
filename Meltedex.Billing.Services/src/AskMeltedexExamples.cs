/*
 * Holds fixed sample questions grouped by capability, each group carrying a title key, and
 * flattens them into capability-and-text pairs for callers that want one list.
 */
namespace Meltedex.Billing.Services;

public sealed record AskMeltedexExample(string Text);

public sealed record AskMeltedexExampleGroup(
    AskMeltedexCapability Capability,
    string TitleKey,
    IReadOnlyList<AskMeltedexExample> Examples);

/// <summary>Richer empty-state examples. Populates only Ask Meltedex suggestions.</summary>
public static class AskMeltedexExamples
{
    /// <summary>
    /// Built once at type initialization and shared: three groups of four examples each, in the
    /// order Report, FindDocument, HowTo.
    /// </summary>
    public static IReadOnlyList<AskMeltedexExampleGroup> Groups { get; } =
    [
        new(AskMeltedexCapability.Report, "AskMeltedex_ExFigures",
        [
            new("today's sales"),
            new("customer outstanding"),
            new("show low stock"),
            new("last month expense")
        ]),
        new(AskMeltedexCapability.FindDocument, "AskMeltedex_ExDocuments",
        [
            new("open INV0007"),
            new("sharma ka bill"),
            new("bill for challan DC-77"),
            new("supplier bill no A-1042")
        ]),
        new(AskMeltedexCapability.HowTo, "AskMeltedex_ExGuidance",
        [
            new("how do i change stock"),
            new("what is a debit note"),
            new("reverse charge kya hota hai"),
            new("can i use this on two computers")
        ])
    ];

    /// <summary>
    /// Re-evaluated on each enumeration, yielding twelve pairs in group order and then example
    /// order, so (Report, "today's sales") comes first and (HowTo, "can i use this on two
    /// computers") comes last.
    /// </summary>
    public static IEnumerable<(AskMeltedexCapability Capability, string Text)> All =>
        Groups.SelectMany(group => group.Examples.Select(example => (group.Capability, example.Text)));
}
