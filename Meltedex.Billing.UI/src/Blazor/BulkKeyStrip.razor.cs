/*
 * Renders a keyboard hint strip and, on request, a modal list of every key, building the render
 * tree by hand. Unpinned hints go in an inline box, pinned ones follow it, and an "All keys"
 * button comes last. A single _open flag drives both the button's aria-expanded value and whether
 * the scrim and dialog are rendered at all. OpenAsync and CloseAsync flip that flag around calls
 * to page scripts that save and restore focus, ignoring any script failure so the flag still
 * changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Persistent key strip for the bulk callout surface. Every unpinned key hint
/// is listed inline, followed by the pinned hints (highlighted with the
/// `bkpinned` class) and an "All keys" `F1` button. That button opens an
/// in-page dialog listing EVERY key. Focus is remembered through the
/// `dalrovioRememberFocus` script before the dialog opens and restored through
/// `dalrovioRestoreFocus` after it closes.
/// </summary>
public class BulkKeyStrip : ComponentBase
{
    /// <summary>
    /// Used only to call the focus-saving and focus-restoring page scripts.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>The surface's own key list (display-ordered by the host). The
    /// host MUST pass every callout key the surface binds so the dialog's
    /// list can never drift from the real bindings.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<KeyHint> Keys { get; set; } = System.Array.Empty<KeyHint>();

    /// <summary>
    /// True while the dialog is shown. OpenAsync sets it, CloseAsync clears it, and every render
    /// reads it.
    /// </summary>
    private bool _open;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers mark source positions, so each loop reuses the same numbers for every
        // hint. When editing, keep them constant and increasing through the method.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bkwrap");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "bulkkeys");
        builder.AddAttribute(4, "aria-label", "Keyboard help");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "bkfit");
        foreach (var hint in Keys.Where(k => !k.Pinned))
        {
            builder.OpenElement(7, "span");
            builder.OpenElement(8, "kbd");
            builder.AddContent(9, hint.Key);
            builder.CloseElement();
            builder.AddContent(10, " ");
            builder.AddContent(11, hint.Label);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Pinned hints sit outside bkfit but inside bulkkeys, and keep their relative order from
        // Keys.
        foreach (var hint in Keys.Where(k => k.Pinned))
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "bkpinned");
            builder.OpenElement(14, "kbd");
            builder.AddContent(15, hint.Key);
            builder.CloseElement();
            builder.AddContent(16, " ");
            builder.AddContent(17, hint.Label);
            builder.CloseElement();
        }

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "bkmore");
        builder.AddAttribute(21, "id", "bulkKeysAll");
        builder.AddAttribute(22, "aria-expanded", _open ? "true" : "false");
        // No StateHasChanged is needed here, because the callback is bound to this component,
        // which re-renders once OpenAsync finishes and _open is true.
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
        builder.AddMarkupContent(24, "\r\n      All keys ");
        builder.AddMarkupContent(25, "<kbd>F1</kbd>");
        builder.CloseElement();

        builder.CloseElement();

        // The scrim and dialog exist in the tree only while _open is true, so closing removes them
        // rather than hiding them.
        if (_open)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "bkscrim");
            // Clicking the scrim closes the dialog the same way the Done button does.
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            builder.CloseElement();
            builder.AddMarkupContent(29, "\r\n    ");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "bkpop");
            builder.AddAttribute(32, "role", "dialog");
            builder.AddAttribute(33, "aria-modal", "true");
            builder.AddAttribute(34, "aria-label", "All keys");
            builder.AddAttribute(35, "id", "bulkKeysList");

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "bkgrid");
            // Lists every hint, pinned or not, in Keys order, unlike the strip, which splits them
            // into two groups.
            foreach (var hint in Keys)
            {
                builder.OpenElement(38, "div");
                builder.OpenElement(39, "kbd");
                builder.AddContent(40, hint.Key);
                builder.CloseElement();
                builder.AddContent(41, " ");
                builder.AddContent(42, hint.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n      ");

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "bkdone");
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "type", "button");
            builder.AddAttribute(48, "class", "bkclose");
            // These three attributes are added with no value, so they render as bare markers on
            // the Done button.
            builder.AddAttribute(49, "data-modal-close");
            builder.AddAttribute(50, "data-modal-default");
            builder.AddAttribute(51, "data-modal-initial-focus");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            builder.AddContent(53, "Done");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private async Task OpenAsync()
    {
        // A second open while already open returns here, so the remember script is not called
        // again.
        if (_open) return;
        // Focus is saved before the flag flips, so it records the element focused before the
        // dialog renders. A script failure is swallowed and the dialog still opens.
        try { await JS.InvokeVoidAsync("dalrovioRememberFocus"); } catch { }
        _open = true;
    }

    private async Task CloseAsync()
    {
        // Already closed means nothing to do, so the restore script runs at most once per opening.
        if (!_open) return;
        _open = false;
        // The render is requested before the restore call is awaited, so the dialog leaves the
        // tree without waiting on the script. A failing script is ignored.
        StateHasChanged();
        try { await JS.InvokeVoidAsync("dalrovioRestoreFocus"); } catch { }
    }

    /// <summary>One key hint — host-chosen display (`↑`, `F5`, `Alt+I`,
    /// `Comma`, `Shift+Del`). <paramref name="Pinned"/> = this surface's
    /// most-used key(s) — shown in the inline strip after the other hints,
    /// highlighted via the `bkpinned` class.</summary>
    public sealed record KeyHint(string Key, string Label, bool Pinned = false);
}
