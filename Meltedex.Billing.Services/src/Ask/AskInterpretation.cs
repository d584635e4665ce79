using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// One reading of a natural-language question together with how sure the resolver
/// ended up. <see cref="Unhandled"/> is the words the resolver neither used as a plan
/// constraint nor decided to ignore.
/// </summary>
public sealed record AskInterpretation(
    AskPlan Plan,
    RouteConfidence Confidence,
    IReadOnlyList<string> Unhandled,
    IReadOnlyList<AskChoice>? Choices = null,
    string Source = "rules");

/// <summary>A reading the user may be asked to choose between.</summary>
public sealed record AskChoice(string Label, AskPlan Plan);
