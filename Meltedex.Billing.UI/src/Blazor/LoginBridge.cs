/*
 * Lets the login page tell the host how sign-in ended: Complete raises Succeeded and Cancel raises
 * Cancelled. With no subscriber, either call does nothing.
 */
namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// One-shot bridge for the standalone login SPA: the host sets <see cref="Succeeded"/> before
/// navigating, the SPA (mounted nowhere else) invokes it on a valid login — same pattern as
/// <see cref="BlazorHostBridge"/>.
/// </summary>
public sealed class LoginBridge
{
    public event Action? Succeeded;
    /// <summary>The operator closed the window instead of signing in — the host quits the app (without
    /// migrations or the main browser ever having opened), the same as the old native LoginForm's
    /// "Closing here quits the app".</summary>
    public event Action? Cancelled;
    public void Complete() => Succeeded?.Invoke();
    public void Cancel() => Cancelled?.Invoke();
}
