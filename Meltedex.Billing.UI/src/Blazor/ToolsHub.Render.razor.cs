/*
 * Renders the Tools page. A header bar holds the title, the build label, the optional update line
 * with its check button, and a theme toggle. Below it come the overall status line from
 * Actions.StatusLine, then one section per group from Groups, each with a grid of card buttons
 * and, where a group has extra cards, a collapsible section. Every card button calls Do with its
 * own key and is disabled while any card is busy. The root div is captured into _root for the
 * first-render focus. Each sequence number is fixed to one place in the markup so the renderer can
 * match old and new frames, which is why the two card loops use different numbers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Forms;

namespace Meltedex.Billing.UI.Blazor;

public partial class ToolsHub
{
    /// <summary>
    /// Used only by ToggleTheme.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "app stmtapp");
        // tabindex 0 makes the root div focusable, which the first-render FocusAsync needs.
        __builder.AddAttribute(2, "tabindex", "0");
        __builder.AddElementReferenceCapture(3, (__value) => {
            _root = __value;
        });
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "bar");
        __builder.AddMarkupContent(6, "<h1>Tools <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">टूल्स</span></h1>\r\n    ");
        __builder.OpenElement(7, "span");
        __builder.AddAttribute(8, "class", "chip");
        __builder.AddAttribute(9, "id", "appBuild");
        __builder.AddAttribute(10, "title", "Quote this when reporting a problem · दिक्कत बताते समय यह बताएँ");
        // BuildLabel is worked out again from the assembly attributes on every render.
        __builder.AddContent(11, BuildLabel);
        __builder.CloseElement();
        // The update line and its button appear only when the service was found and reports
        // Enabled. The state is read once, so the text and the button's disabled flag agree.
        if (_updates is { Enabled: true } __u)
        {
            var __st = __u.State;
            __builder.OpenElement(12, "span");
            __builder.AddAttribute(13, "class", "updline");
            __builder.AddAttribute(14, "id", "appUpdate");
            // Stage text wins over the local flags, so a download shows its percent even during a
            // manual check. An idle stage shows the checking text, then the up-to-date text, then
            // nothing.
            __builder.AddContent(15, UpdateLine(__st));
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\r\n      ");
            __builder.OpenElement(17, "button");
            __builder.AddAttribute(18, "class", "tbtn");
            __builder.AddAttribute(19, "id", "appUpdateCheck");
            // Disabled during a manual check and during a download, so this button never starts a
            // check while a download is running.
            __builder.AddAttribute(20, "disabled",
                _checking || __st.Stage == DesktopUpdateStage.Downloading);
            __builder.AddAttribute(21, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
                CheckForUpdates));
            __builder.AddContent(22, Meltedex.Billing.UI.Common.UiLocalizer.Bilingual("Update_Check", "Tools"));
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(23, "<span class=\"sp\"></span>\r\n    ");
        __builder.OpenElement(24, "button");
        __builder.AddAttribute(25, "class", "tbtn");
        __builder.AddAttribute(26, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
            ToggleTheme));
        __builder.AddMarkupContent(27, "◐");
        __builder.CloseElement();
        __builder.CloseElement();

        // The status line is skipped when no Actions is set.
        if (Actions is not null)
        {
            // ok picks the ok or bad class and tick picks the mark, each on its own, so an ok line
            // can still carry the warning mark.
            var (__ok, __tick, __text) = Actions.StatusLine();
            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "class", "toolstat " + (__ok ? "ok" : "bad"));
            __builder.AddContent(30, __tick ? "✔ " : "⚠ ");
            __builder.AddContent(31, __text);
            __builder.CloseElement();
        }

        __builder.OpenElement(32, "div");
        __builder.AddAttribute(33, "class", "toolswrap");
        // Groups is rebuilt on every render, so card details such as the backup and licence lines
        // follow the current state.
        foreach (var __group in Groups())
        {
            __builder.OpenElement(34, "section");
            __builder.AddAttribute(35, "class", "toolgroup");
            __builder.OpenElement(36, "h2");
            __builder.AddContent(37, __group.Title);
            if (SecondLanguage)
            {
                __builder.OpenElement(38, "span");
                __builder.AddAttribute(39, "class", "hi");
                __builder.AddContent(40, __group.Hindi);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(41, "\r\n        ");
            __builder.OpenElement(42, "div");
            __builder.AddAttribute(43, "class", "toolsgrid");
            foreach (var __c in __group.Cards)
            {
                __builder.OpenElement(44, "button");
                // Keys are unique across the page, so each card gets a distinct id. data-tool-key
                // carries the same key for lookups by attribute.
                __builder.AddAttribute(45, "id", "tool-" + __c.Key);
                __builder.AddAttribute(46, "data-tool-key", __c.Key);
                __builder.AddAttribute(47, "class", "tcard t-" + __c.Tone);
                // Every card is disabled while any one is running, matching the guard in Do.
                __builder.AddAttribute(48, "disabled", _busyKey is not null);
                __builder.AddAttribute(49, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
                    () => Do(__c.Key)));
                __builder.OpenElement(50, "div");
                __builder.AddAttribute(51, "class", "tt");
                __builder.AddContent(52, __c.Title);
                __builder.CloseElement();
                if (SecondLanguage)
                {
                    __builder.OpenElement(53, "div");
                    __builder.AddAttribute(54, "class", "th hi");
                    __builder.AddContent(55, __c.Hindi);
                    __builder.CloseElement();
                }
                __builder.OpenElement(56, "div");
                __builder.AddAttribute(57, "class", "td");
                __builder.AddContent(58, __c.Detail);
                __builder.CloseElement();
                // Only the card whose key is running shows the wait text.
                if (_busyKey == __c.Key)
                {
                    __builder.AddMarkupContent(59, "<div class=\"toolbusy\">Please wait… · कृपया रुकें…</div>");
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The collapsed section appears only for a non-empty More list. Groups sets one only
            // on the first group, for cloud installs, hence the fixed backup-options label.
            if (__group.More is { Count: > 0 } __more)
            {
                __builder.OpenElement(60, "details");
                __builder.AddAttribute(61, "class", "toolmore");
                __builder.AddMarkupContent(62, "<summary>More backup options</summary>\r\n            ");
                __builder.OpenElement(63, "div");
                __builder.AddAttribute(64, "class", "toolsgrid");
                foreach (var __c in __more)
                {
                    __builder.OpenElement(65, "button");
                    __builder.AddAttribute(66, "id", "tool-" + __c.Key);
                    __builder.AddAttribute(67, "data-tool-key", __c.Key);
                    __builder.AddAttribute(68, "class", "tcard t-" + __c.Tone);
                    // Same busy rule as the main grid.
                    __builder.AddAttribute(69, "disabled", _busyKey is not null);
                    __builder.AddAttribute(70, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this,
                        () => Do(__c.Key)));
                    __builder.OpenElement(71, "div");
                    __builder.AddAttribute(72, "class", "tt");
                    __builder.AddContent(73, __c.Title);
                    __builder.CloseElement();
                    if (SecondLanguage)
                    {
                        __builder.OpenElement(74, "div");
                        __builder.AddAttribute(75, "class", "th hi");
                        __builder.AddContent(76, __c.Hindi);
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(77, "div");
                    __builder.AddAttribute(78, "class", "td");
                    __builder.AddContent(79, __c.Detail);
                    __builder.CloseElement();
                    // Same wait text rule as the main grid, keyed on this card's key.
                    if (_busyKey == __c.Key)
                    {
                        __builder.AddMarkupContent(80, "<div class=\"toolbusy\">Please wait… · कृपया रुकें…</div>");
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
