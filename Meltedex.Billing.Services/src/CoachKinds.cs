/*
 * What a guided-tour step points at and what completes it: a main-window navigation key or an
 * element of the current page, and the user action the runner waits for.
 */
namespace Meltedex.Billing.Services;

public enum CoachSurface
{
    /// <summary>A main-window navigation key.</summary>
    SidebarKey,
    /// <summary>A CSS selector for an element on the current page.</summary>
    HtmlSelector,
}

public enum CoachCompletion
{
    /// <summary>The learner moves on with Next.</summary>
    Manual,
    Click,
    Change,
    PositiveNumber,
    /// <summary>The target's value differs from the one it had when the step began.</summary>
    TargetValueChange,
    /// <summary>The element named by the completion target gains a child.</summary>
    TargetCountIncrease,
    SelectedRecord,
}
