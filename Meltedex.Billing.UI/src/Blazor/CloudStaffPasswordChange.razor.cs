/*
 * Renders the first-sign-in password form and drives the password change through the injected
 * staff service. Keystrokes reach the three private fields through input binders. Submit copies
 * and clears those fields, checks them, then either spends the host's proof or gets a fresh one by
 * signing in with the temporary password. After the change it signs in with the new password and
 * passes the result to OnSignedIn, whose returned text becomes the error shown. While that network
 * sequence runs, _busy disables the inputs and buttons and stops Enter from starting a second
 * submit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// First sign-in with an owner-created account. The temporary password buys one way out:
/// the password the person chooses, which nobody else - not even the owner - ever knows.
///
/// The proof that authorised the change is spent on the first attempt and never reused, so
/// retrying after a transient sign-in failure can never replay it against a different password.
/// </summary>
public class CloudStaffPasswordChange : ComponentBase
{
    /// <summary>
    /// CloudOrigin, FirmId and Username are passed unchanged to every service call, and Username is
    /// also shown in the note.
    /// </summary>
    [Parameter, EditorRequired] public string CloudOrigin { get; set; } = string.Empty;
    [Parameter, EditorRequired] public Guid FirmId { get; set; }
    [Parameter, EditorRequired] public string Username { get; set; } = string.Empty;

    /// <summary>The proof from the earlier sign-in. It authorises the FIRST change request only.</summary>
    [Parameter] public string? Proof { get; set; }

    /// <summary>Invoked with the completed sign-in; returns an error message to show, or null.</summary>
    [Parameter, EditorRequired] public Func<DesktopCloudStaffSignIn, Task<string?>> OnSignedIn { get; set; } =
        _ => Task.FromResult<string?>(null);

    /// <summary>The cancel button is shown only when the host supplies a handler.</summary>
    [Parameter] public EventCallback OnCancel { get; set; }
    [Parameter] public string CancelLabel { get; set; } = "Not now";

    [Inject] private DesktopCloudStaffService Staff { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Bound input values. Submit empties all three on every attempt, including failed ones, so the
    /// user retypes after any error.
    /// </summary>
    private string _current = string.Empty;
    private string _next = string.Empty;
    private string _confirm = string.Empty;
    private bool _busy;
    /// <summary>
    /// Set just before the first change request. Once it is true, Proof is ignored and every retry
    /// gets a new proof by signing in with the temporary password.
    /// </summary>
    private bool _proofSpent;
    private string? _error;

    /// <summary>
    /// Emitted after the section on every render. Its colours and sizes read custom properties such
    /// as --ink and --focus, which this string does not define.
    /// </summary>
    private const string Styles =
        "<style>\r\n.spw{max-width:560px;display:flex;flex-direction:column;gap:12px;font-family:var(--ui);color:var(--ink)}\r\n.spw h2{margin:0;font-size:19px}\r\n.spw-note{margin:0;color:var(--dim);font-size:13px;line-height:1.5}\r\n.spw-row{display:grid;grid-template-columns:170px minmax(0,1fr);align-items:center;gap:10px}\r\n.spw-row label{font-weight:700;font-size:13px}\r\n.spw-in{width:100%;min-height:var(--field-h);border:var(--field-border);border-radius:var(--field-radius);background:var(--panel);color:var(--ink);padding:7px 10px;font:600 14px var(--ui)}\r\n.spw-in:focus{outline:none;border-color:var(--focus);box-shadow:var(--field-ring)}\r\n.spw-actions{display:flex;gap:8px;flex-wrap:wrap}\r\n.spw-btn{min-height:40px;padding:0 16px;border:1px solid var(--edge-2);border-radius:8px;background:var(--panel);color:var(--ink);font:750 13px var(--ui);cursor:pointer}\r\n.spw-btn.primary{border-color:var(--focus);background:var(--focus);color:#fff}\r\n.spw-btn:disabled{opacity:.55;cursor:wait}\r\n.spw-err{margin:0;padding:10px 12px;border-radius:9px;font-weight:700;color:var(--danger);background:var(--danger-bg);border:1px solid var(--danger)}\r\n@media (max-width:560px){.spw-row{grid-template-columns:1fr;gap:4px}}\r\n</style>";

    /// <summary>
    /// Sequence numbers are fixed per call site so the diff between renders matches elements
    /// correctly. Conditional blocks keep their reserved numbers even when they are skipped.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "spw");
        builder.AddAttribute(2, "id", "staffPasswordChange");
        builder.AddAttribute(3, "aria-labelledby", "spwTitle");
        builder.AddMarkupContent(4, "<h2 id=\"spwTitle\">Choose your own password</h2>\r\n  ");

        builder.OpenElement(5, "p");
        builder.AddAttribute(6, "class", "spw-note");
        builder.OpenElement(7, "b");
        builder.AddContent(8, Username);
        builder.CloseElement();
        builder.AddMarkupContent(9, " signed in with the temporary password the owner gave. Choose your own before this PC can use\r\n    Meltedex Cloud as you. Nobody else - not even the owner - will know it.\r\n  ");
        builder.CloseElement();

        builder.AddMarkupContent(10, "\r\n  ");
        // A row without a placeholder uses seq to seq+11, and one with a placeholder uses seq to
        // seq+12. So the row at 11 ends at 22, the row at 24 ends at 36, and the row at 38 ends at
        // 49, leaving 23, 37 and 50 free for the separators.
        AddPasswordRow(builder, 11, "spwCurrent", "Temporary password", "off", null, _current, v => _current = v);
        builder.AddMarkupContent(23, "\r\n  ");
        AddPasswordRow(builder, 24, "spwNew", "New password", "new-password", "8 to 128 characters", _next, v => _next = v);
        builder.AddMarkupContent(37, "\r\n  ");
        AddPasswordRow(builder, 38, "spwConfirm", "New password again", "new-password", null, _confirm, v => _confirm = v);
        builder.AddMarkupContent(50, "\r\n  ");

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "spw-actions");

        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "id", "spwSubmit");
        builder.AddAttribute(55, "type", "button");
        builder.AddAttribute(56, "class", "spw-btn primary");
        builder.AddAttribute(57, "disabled", _busy);
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        builder.AddContent(59, _busy ? "Saving…" : "Save and sign in");
        builder.CloseElement();

        // Numbers 60 to 66 are used only when the host supplied a cancel handler.
        if (OnCancel.HasDelegate)
        {
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "id", "spwCancel");
            builder.AddAttribute(62, "type", "button");
            builder.AddAttribute(63, "class", "spw-btn");
            builder.AddAttribute(64, "disabled", _busy);
            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCancel.InvokeAsync()));
            builder.AddContent(66, CancelLabel);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(67, "p");
            builder.AddAttribute(68, "class", "spw-err");
            builder.AddAttribute(69, "role", "alert");
            builder.AddAttribute(70, "id", "spwError");
            builder.AddContent(71, _error);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(72, "\r\n\r\n");
        builder.AddMarkupContent(73, Styles);
    }

    /// <summary>
    /// The placeholder argument is constant for each call site, so the shift of the later sequence
    /// numbers never changes between renders of the same row.
    /// </summary>
    private void AddPasswordRow(RenderTreeBuilder builder, int seq, string id, string label, string autocomplete,
        string? placeholder, string value, Action<string> setter)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "spw-row");
        builder.AddMarkupContent(seq + 2, $"<label for=\"{id}\">{label}</label>\r\n    ");
        builder.OpenElement(seq + 3, "input");
        builder.AddAttribute(seq + 4, "id", id);
        builder.AddAttribute(seq + 5, "class", "spw-in");
        builder.AddAttribute(seq + 6, "type", "password");
        builder.AddAttribute(seq + 7, "autocomplete", autocomplete);
        builder.AddAttribute(seq + 8, "disabled", _busy);
        builder.AddAttribute(seq + 9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnFieldKey));
        var at = seq + 10;
        if (placeholder != null) builder.AddAttribute(at++, "placeholder", placeholder);
        // Together with the binder and SetUpdatesAttributeName, this mirrors a two-way bind:
        // oninput writes through the setter, and the renderer treats value as already updated by
        // the browser.
        builder.AddAttribute(at, "value", BindConverter.FormatValue(value, null));
        builder.AddAttribute(at + 1, "oninput", EventCallback.Factory.CreateBinder(this, setter, value, null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Focus goes to the temporary-password input once, after the first render, through the JS
    /// function named dalrovioFocus.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (first) await JS.InvokeVoidAsync("dalrovioFocus", "spwCurrent");
    }

    private async Task OnFieldKey(KeyboardEventArgs e)
    {
        // The _busy check stops a second submit while the first one is still awaiting the service.
        if (e.Key == "Enter" && !_busy) await Submit();
    }

    private async Task Submit()
    {
        var current = _current;
        var next = _next;
        var confirmation = _confirm;
        // The values are copied before clearing, so the later checks and calls use what was typed
        // even though the fields render empty.
        _confirm = _next = _current = string.Empty;
        _error = null;

        if (string.IsNullOrEmpty(current))
        {
            _error = "Enter the temporary password the owner gave you.";
            return;
        }
        // Only emptiness of the temporary password and ordinal equality are checked here. Two
        // empty new-password fields are equal and pass on to the service.
        if (!string.Equals(next, confirmation, StringComparison.Ordinal))
        {
            _error = "The two new passwords are different. Type them again.";
            return;
        }

        _busy = true;
        try
        {
            // Example: the host passes proof "p1" and the change fails. _proofSpent is now true,
            // so the retry sets authority to null and signs in again for a new proof.
            var authority = _proofSpent ? null : Proof;
            if (string.IsNullOrWhiteSpace(authority))
            {
                var first = await Staff.SignInAsync(CloudOrigin, FirmId, Username, current);
                if (!first.Success)
                {
                    _error = first.Error;
                    return;
                }
                // An account that no longer needs a change is handed straight to the host, and no
                // change request is made.
                if (!first.Value.PasswordChangeRequired)
                {
                    _error = await OnSignedIn(first.Value);
                    return;
                }
                authority = first.Value.PasswordChangeProof;
            }

            // This is set before the await, so the proof counts as spent even if the request fails
            // or throws.
            _proofSpent = true;
            var changed = await Staff.ChangePasswordAsync(CloudOrigin, authority, current, next);
            if (!changed.Success)
            {
                _error = changed.Error;
                return;
            }

            var second = await Staff.SignInAsync(CloudOrigin, FirmId, Username, next);
            // A sign-in that succeeds but carries no tokens is treated as a failure, and the
            // message tells the user the password change itself went through.
            if (!second.Success || second.Value.Tokens is null)
            {
                _error = "Your new password is saved. Sign in with it on Cloud Account. " + (second.Error ?? string.Empty);
                return;
            }

            // A null from the host clears the error; any text it returns is shown in the alert
            // paragraph.
            _error = await OnSignedIn(second.Value);
        }
        finally
        {
            // Runs on every return path and on exceptions, so the form always becomes usable
            // again.
            _busy = false;
        }
    }
}
