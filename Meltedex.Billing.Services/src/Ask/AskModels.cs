/*
 * Immutable records that carry one Ask step's result as a card, with headline and comparison
 * figures, details and notes, and a table whose rows hold their own figures and drill graphs.
 */
namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// A category row rendered directly in a card. Labels/Tags are pre-joined
/// display strings; Figures is positional per Ask step; Change may be null,
/// in which case no change is shown. Drills hold the row's mini graphs.
/// </summary>
public sealed record AskCardRow(
    IReadOnlyList<string> Labels,
    IReadOnlyList<string> Tags,
    IReadOnlyList<AskFigure> Figures,
    string? Change,
    IReadOnlyList<AskDrill> Drills);

/// <summary>
/// Record equality compares each list by reference, so two cards with equal contents in different
/// list instances are not equal.
/// </summary>
public sealed record AskCard(
    string StepId,
    string Title,
    string? Period,
    AskStepStatus Status,
    string? Message,
    IReadOnlyList<AskFigure> Figures,
    string? ComparePeriod,
    IReadOnlyList<AskFigure> Compare,
    IReadOnlyList<AskFigure> Details,
    IReadOnlyList<string> Notes,
    IReadOnlyList<string> GroupLabels,
    IReadOnlyList<string> Columns,
    IReadOnlyList<AskCardRow> Rows,
    IReadOnlyList<string> Footer,
    // Candidate matches for an ambiguous entity, offered for the user to choose from.
    IReadOnlyList<AskEntityResolution> Choices);
