namespace Meltedex.Billing.Services;

/// <summary>One "look here and do this" spotlight. Describes WHAT to highlight
/// and WHAT completes the step. "AllowNext" enables <c>next</c> even before
/// the completion signal has fired (a learner who need not change the
/// highlighted control must not be locked out of the tour).
///
/// Surfaces:
/// <list type="bullet">
///   <item><c>SidebarKey</c> — a main-window navigation key.</item>
///   <item><c>HtmlSelector</c> — a CSS selector for an element on the
///         current HTML page.</item>
/// </list></summary>
public sealed record CoachStep(
    CoachSurface Surface,
    string Target,
    string InstructionKey,
    CoachCompletion Completion = CoachCompletion.Manual,
    string? CompletionTarget = null,
    bool AllowNext = false,
    bool Final = false);
