using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

/// <summary>Wire shape for one Ask card — exactly the <c>AskCard</c> TS type.</summary>
public sealed record AskCardWire(
    string StepId,
    string Title,
    string Period,
    string Status,
    string Message,
    IReadOnlyList<AskFigureWire> Figures,
    string ComparePeriod,
    IReadOnlyList<AskFigureWire> Compare,
    IReadOnlyList<AskFigureWire> Details,
    IReadOnlyList<string> Notes,
    IReadOnlyList<string> GroupLabels,
    IReadOnlyList<string> Columns,
    IReadOnlyList<AskRowWire> Rows,
    IReadOnlyList<string> Footer,
    IReadOnlyList<AskPickWire> Picks);

/// <summary>Wire shape for one clarification choice — exactly the TS <c>AskChoice</c> type.</summary>
public sealed record AskChoiceWire(string Label, AskPlan Plan);

/// <summary>
/// The normalized answer — exactly the TS <c>AskAnswer</c> type.
/// <see cref="ContextScope"/> mirrors the wire <c>contextScope</c> field; it stays optional on
/// the contract so every existing consumer that does not read it keeps compiling.
/// </summary>
public sealed record AskAnswerWire(
    string Kind,
    string Source,
    string Understood,
    IReadOnlyList<string> Lines,
    IReadOnlyList<AskCardWire> Cards,
    IReadOnlyList<AskChoiceWire> Choices,
    AskPlan Plan,
    IReadOnlyList<AskContextHandleWire> Context,
    string ContextScope = null);
