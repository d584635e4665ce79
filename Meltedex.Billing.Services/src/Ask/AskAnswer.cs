/*
 * Carries everything one Ask turn returns to the host: the kind of reply, the interpretation
 * behind it, the run when one happened, the English lines and cards, and the context for a
 * follow-up. IsDefinite tells whether the reply is settled without a confirm.
 */
using System.Collections.Generic;

namespace Meltedex.Billing.Services.Ask;

/// <summary>What Ask gives back: the understanding, the plan it will run, and -
/// once run - the results, all as short plain-English lines.</summary>
public sealed record AskAnswer(
    string Question,
    string Kind,
    AskInterpretation Interpretation,
    AskRunResult? Run,
    IReadOnlyList<string> Lines,
    IReadOnlyList<AskCard>? Cards = null,
    string? Understood = null,
    IReadOnlyList<AskChoice>? Choices = null,
    AskContext? Context = null)
{
    /// <summary>
    /// Forwards which interpreter produced the reading, as recorded on the interpretation.
    /// </summary>
    public string? Source => Interpretation.Source;

    /// <summary>True when the answer is settled. The question must have been
    /// understood with confidence and be an answer, a clarify or an unsupported
    /// reply. An answer whose every run step was NotSupportedYet is not settled:
    /// nothing was actually run for it.</summary>
    public bool IsDefinite =>
        Interpretation.Confidence == RouteConfidence.Confident
        && Kind is "answer" or "clarify" or "unsupported"
        && !(Kind == "answer" && Run is { Steps.Count: > 0 } r
            && r.Steps.All(static s => s.Status == AskStepStatus.NotSupportedYet));
}
