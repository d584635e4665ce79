using System.Collections.Generic;

namespace Meltedex.Billing.Contracts
{
    /// <summary>The candidate the person picked for a mention at a step.</summary>
    public sealed record AskPickRequestWire(string StepId, string Mention, string Kind, int CandidateId, string CandidateName);

    /// <summary>One labelled figure on a result row.</summary>
    public sealed record AskFigureWire(string Label, string Value);

    /// <summary>
    /// How to open a result row as a record: its kind, a key to look it up by, and the label to
    /// show, with an optional <see cref="DocumentKind"/>.
    /// </summary>
    public sealed record AskDrillWire(string Kind, string Key, string Label, string? DocumentKind = null);

    /// <summary>One row of the result table, ready to display.</summary>
    public sealed record AskRowWire(
        IReadOnlyList<string> Labels,
        IReadOnlyList<string> Tags,
        IReadOnlyList<AskFigureWire> Figures,
        string? Change,
        IReadOnlyList<AskDrillWire> Drills);
}
