/*
 * Wraps the password-change step in a sign-in style layout and passes its parameters straight
 * through to it, keeping no state of its own. OnSignedIn defaults to a delegate that returns null.
 * The page's text comes from bilingual strings looked up by key.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// A sign-in styled page that hosts <see cref="CloudStaffPasswordChange"/> for a cloud staff account
/// that must choose a new password before its first use.
/// </summary>
public partial class StaffPasswordStartup : ComponentBase
{
    [Parameter][EditorRequired] public Guid FirmId { get; set; }
    [Parameter] public string? FirmName { get; set; }
    /// <summary>Cloud origin the staff account signs in against.</summary>
    [Parameter][EditorRequired] public string CloudOrigin { get; set; } = string.Empty;
    /// <summary>The staff account whose password is changed.</summary>
    [Parameter][EditorRequired] public string Username { get; set; } = string.Empty;
    /// <summary>The signed-in session proof the password change authenticates with.</summary>
    [Parameter] public string? Proof { get; set; }
    [Parameter][EditorRequired] public Func<DesktopCloudStaffSignIn, Task<string?>> OnSignedIn { get; set; } = _ => Task.FromResult<string?>(null);
    [Parameter] public EventCallback OnCancel { get; set; }
    [Parameter] public string CancelLabel { get; set; } = "Not now";

    /// <summary>
    /// Passes each key with the "Login" group to UiLocalizer.Bilingual, so every label on the page
    /// resolves from that group.
    /// </summary>
    private static string L(string key) => UiLocalizer.Bilingual(key, "Login");
}
