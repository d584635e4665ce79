/*
 * Draws the left menu from the snapshot it reads off the bridge on every render. Every click goes
 * back through one of the bridge's optional callbacks; the component never changes menu state
 * itself. The shell answers a click by publishing a new snapshot and raising Changed, and Refresh
 * then queues a render that redraws from it. Quick, module and footer rows all go through the one
 * Row fragment, so selection, the tour ring and badges follow the same rules everywhere. After a
 * render, a changed tour key is sent to page script once. The inline style block handles folding,
 * group opening and the icon strip purely by class names.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// The left menu, rendered with Blazor. The shell feeds it through the bridge: a snapshot of what to show,
/// and callbacks for folding, the firm, search, opening a group and activating a row.
/// </summary>
public class SidebarMenu : ComponentBase, IDisposable
{
    /// <summary>
    /// Read in OnInitialized and on every render, so it must be set before the component first
    /// initialises.
    /// </summary>
    [Parameter, EditorRequired] public SidebarBridge Bridge { get; set; }
    /// <summary>
    /// Used only for the reveal call after a render.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; }

    /// <summary>
    /// Subscribed once per component instance and paired with the unsubscribe in Dispose.
    /// </summary>
    protected override void OnInitialized() => Bridge.Changed += Refresh;

    /// <summary>
    /// Without this the bridge would keep a reference to a removed menu and keep queuing renders
    /// for it.
    /// </summary>
    public void Dispose() => Bridge.Changed -= Refresh;

    /// <summary>
    /// A state change only raises an event; InvokeAsync queues the re-render on the renderer's dispatcher,
    /// so the change may come from any thread.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// The guided tour names a spot: this fires only when the spot moves and never on every render. It runs
    /// after the render, so the ring is already on the row before the menu scrolls there.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A missing snapshot yields a null spot, which takes the reset branch below.
        var spot = Bridge.Snapshot?.Coach;
        if (spot is not null && spot != _revealed)
        {
            // Recorded before the await, so a render that completes while the script call is in
            // flight sees the same spot and does not send it twice.
            _revealed = spot;
            // A script failure is swallowed so the menu keeps working. Because the spot was
            // already recorded, it is not retried until the tour moves or clears.
            try { await JS.InvokeVoidAsync("meltedexSidebar.reveal", spot); }
            catch (JSException) { }
        }
        else if (spot is null)
        {
            // Forgetting the spot lets a later tour step that points at the same key reveal it
            // again.
            _revealed = null;
        }
    }

    /// <summary>
    /// Last key handed to reveal, or null when no tour spot is shown.
    /// </summary>
    private string _revealed;

    /// <summary>
    /// Each sequence number is a fixed literal tied to its place in the code, which lets the diff
    /// match elements between renders. Rows built inside loops share their numbers and carry no
    /// key, so between renders they are paired by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var s = Bridge.Snapshot;
        // Before the first snapshot only the style block below is emitted, so the page background
        // and styles are already in place when data arrives.
        if (s is not null)
        {
            // The button names the action it will take: when the menu is folded, it offers the
            // unfold label.
            var foldLabel = s.Compact ? s.UnfoldLabel : s.FoldLabel;

            __builder.OpenElement(0, "div");
            // The "mini" class is the single switch that all icon-strip rules in the style block
            // hang on.
            __builder.AddAttribute(1, "class", "sb-root " + (s.Compact ? "mini" : ""));
            __builder.AddAttribute(2, "data-view-scale", "off");
            // Invariant culture keeps the decimal point, so a scale of 1.25 is written "1.25" even
            // under a culture that would write "1,25", which CSS would not parse.
            __builder.AddAttribute(3, "style", "--sb-scale:" + s.TextScale.ToString(CultureInfo.InvariantCulture));

            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "sb-panel");

            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "sb-brand");
            __builder.AddMarkupContent(8, "<img class=\"sb-mark\" src=\"meltedex-logo.png\" alt=\"Meltedex\">\r\n            <span class=\"sb-word\" aria-hidden=\"true\"></span>\r\n            ");
            __builder.OpenElement(9, "button");
            __builder.AddAttribute(10, "class", "sb-fold");
            __builder.AddAttribute(11, "type", "button");
            __builder.AddAttribute(12, "title", foldLabel);
            __builder.AddAttribute(13, "aria-label", foldLabel);
            // A null callback makes the click a no-op. The folded look arrives only as Compact in
            // a later snapshot.
            __builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Bridge.Fold?.Invoke()));
            __builder.AddMarkupContent(15, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M15 6l-6 6 6 6\"></path></svg>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\r\n        ");

            __builder.OpenElement(17, "button");
            __builder.AddAttribute(18, "class", "sb-firm");
            __builder.AddAttribute(19, "type", "button");
            __builder.AddAttribute(20, "title", s.Firm);
            __builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Bridge.FirmClicked?.Invoke()));
            __builder.OpenElement(22, "span");
            __builder.AddAttribute(23, "class", "sb-ava");
            // The avatar shows letters derived from the firm name; see Initials for the cases.
            __builder.AddContent(24, Initials(s.Firm));
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n            ");
            __builder.OpenElement(26, "span");
            __builder.AddAttribute(27, "class", "sb-firmtext");
            __builder.OpenElement(28, "b");
            __builder.AddContent(29, s.Firm);
            __builder.CloseElement();
            __builder.OpenElement(30, "small");
            __builder.AddContent(31, s.Role);
            // A non-empty year is appended after the role, as ", FY " plus the year. An empty year
            // leaves the role on its own.
            __builder.AddContent(32, s.Year.Length > 0 ? ", FY " + s.Year : "");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(33, "\r\n        ");

            __builder.OpenElement(34, "button");
            __builder.AddAttribute(35, "class", "sb-find");
            __builder.AddAttribute(36, "type", "button");
            __builder.AddAttribute(37, "title", s.SearchLabel);
            // The Ctrl K hint below is display text only; no key handling happens in this
            // component.
            __builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Bridge.Search?.Invoke()));
            __builder.AddMarkupContent(39, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"11\" cy=\"11\" r=\"7\"></circle><path d=\"M20 20l-3.5-3.5\"></path></svg>\r\n            ");
            __builder.AddMarkupContent(40, "<span>Search</span>");
            __builder.AddMarkupContent(41, "<kbd>Ctrl K</kbd>");
            __builder.CloseElement();
            __builder.AddMarkupContent(42, "\r\n        ");

            __builder.OpenElement(43, "nav");
            __builder.AddAttribute(44, "class", "sb-nav");
            __builder.AddAttribute(45, "aria-label", "Main menu");
            __builder.AddMarkupContent(46, "<div class=\"sb-glide\" aria-hidden=\"true\"></div>\r\n            ");
            __builder.OpenElement(47, "div");
            __builder.AddAttribute(48, "class", "sb-lab");
            __builder.AddContent(49, s.QuickLabel);
            __builder.CloseElement();
            // Quick rows are drawn as top-level rows, with an icon rather than a dot.
            foreach (var row in s.Quick)
            {
                __builder.AddContent(50, Row(row, s, child: false));
            }
            // The separator and every group render only when at least one module exists.
            if (s.Modules.Count > 0)
            {
                __builder.AddMarkupContent(51, "<div class=\"sb-sep\" aria-hidden=\"true\"></div>");
                foreach (var module in s.Modules)
                {
                    // True when the selected key is one of this group's rows; used to mark the
                    // head in the folded view.
                    var holds = module.Rows.Any(r => r.Key == s.Selected);
                    __builder.OpenElement(52, "div");
                    __builder.AddAttribute(53, "class", "sb-module " + (module.Expanded ? "open" : ""));

                    __builder.OpenElement(54, "button");
                    // The head is marked only in compact mode, where the style block forces every
                    // group body shut and hides the selected child. The head then stands in for
                    // it.
                    __builder.AddAttribute(55, "class", "sb-row sb-head " + (s.Compact && holds ? "on" : ""));
                    __builder.AddAttribute(56, "type", "button");
                    // The prefix keeps a group head's key apart from a row that has the same key:
                    // a row "sales" and the head "group:sales" stay distinct in the page.
                    __builder.AddAttribute(57, "data-key", "group:" + module.Key);
                    __builder.AddAttribute(58, "aria-expanded", module.Expanded ? "true" : "false");
                    __builder.AddAttribute(59, "title", module.English);
                    // The lambda captures this iteration's module, so each head sends its own key.
                    // Open or closed comes back only through the next snapshot's Expanded.
                    __builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Bridge.ToggleModule?.Invoke(module.Key)));
                    __builder.OpenElement(61, "svg");
                    __builder.AddAttribute(62, "class", "sb-ic");
                    __builder.AddAttribute(63, "viewBox", "0 0 24 24");
                    __builder.AddAttribute(64, "aria-hidden", "true");
                    __builder.OpenElement(65, "path");
                    // Icon is given the bare module key, so a group and a row with the same key
                    // share one icon.
                    __builder.AddAttribute(66, "d", Icon(module.Key));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(67, "\r\n                            ");
                    __builder.OpenElement(68, "span");
                    __builder.AddAttribute(69, "class", "sb-txt");
                    __builder.AddContent(70, module.English);
                    // The muted second-language name is added only when the module has one.
                    if (module.Second is { } moduleSecond)
                    {
                        __builder.OpenElement(71, "span");
                        __builder.AddAttribute(72, "class", "sb-hi");
                        __builder.AddContent(73, moduleSecond);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    // A badge appears only for a count above zero. Unlike row badges, group badges
                    // get no title or spoken label.
                    if (module.Badge > 0)
                    {
                        __builder.OpenElement(74, "span");
                        __builder.AddAttribute(75, "class", "sb-badge");
                        __builder.AddContent(76, module.Badge);
                        __builder.CloseElement();
                    }
                    __builder.AddMarkupContent(77, "<svg class=\"sb-chev\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M9 6l6 6-6 6\"></path></svg>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(78, "\r\n                        ");

                    // The body is always rendered, even when closed. The style block animates its
                    // grid row from 0fr to 1fr, which needs the rows to be present at all times.
                    __builder.OpenElement(79, "div");
                    __builder.AddAttribute(80, "class", "sb-body");
                    __builder.OpenElement(81, "div");
                    foreach (var child in module.Rows)
                    {
                        __builder.AddContent(82, Row(child, s, child: true));
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();

                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(83, "\r\n        ");

            __builder.OpenElement(84, "div");
            __builder.AddAttribute(85, "class", "sb-foot");
            // Footer rows are built like quick rows: top level, with an icon and no dot.
            foreach (var row in s.Footer)
            {
                __builder.AddContent(86, Row(row, s, child: false));
            }
            __builder.CloseElement();

            __builder.CloseElement();
            __builder.CloseElement();
        }

        // Emitted even without a snapshot. Doubled quotes in the verbatim string come out as
        // single quotes in the CSS. Colours live in custom properties on .sb-root, so the
        // data-accent rules on the root element only swap those properties. In the folded view,
        // font-size 0 turns a badge into a bare dot.
        __builder.AddMarkupContent(87, @"<style>
    html, body { background: #0f1a33; }
    .sb-root{--sb-nav:#0f1a33;--sb-nav-2:#16244a;--sb-ink:#e6ecf8;--sb-dim:#93a3c4;--sb-faint:#7384aa;
      --sb-hover:rgba(255,255,255,.07);--sb-on:rgba(122,167,255,.16);--sb-on-edge:rgba(160,192,255,.35);--sb-badge:#f2706b;--sb-hl:#7aa7ff;
      --sb-ease:cubic-bezier(.22,.8,.24,1);
      height:100vh;padding:10px 8px 10px 10px;background:var(--sb-nav);font-family:""Segoe UI"",system-ui,sans-serif;
      font-size:calc(14px * var(--sb-scale,1));color:var(--sb-ink);user-select:none}
    .sb-panel{height:100%;display:flex;flex-direction:column;border-radius:18px;
      background:linear-gradient(180deg,var(--sb-nav-2),var(--sb-nav) 46%);box-shadow:inset 0 0 0 1px rgba(255,255,255,.07)}
    .sb-brand{display:flex;align-items:center;gap:10px;padding:14px 12px 8px 14px;min-height:56px}
    .sb-mark{height:34px;width:auto;max-width:120px;border-radius:9px;object-fit:contain;background:#fff;padding:4px 8px;flex:none}
    .sb-root.mini .sb-mark{width:34px;height:34px;padding:3px;object-fit:cover;object-position:left center}
    .sb-word{flex:1;font-weight:800;letter-spacing:.32em;font-size:1.05em;background:linear-gradient(90deg,#9cc0ff,#c4a7ff);
      -webkit-background-clip:text;background-clip:text;color:transparent;white-space:nowrap;transition:opacity .2s}
    .sb-fold{flex:none;width:28px;height:28px;border-radius:50%;border:1px solid rgba(255,255,255,.18);background:rgba(255,255,255,.06);
      color:var(--sb-ink);display:grid;place-items:center;cursor:pointer;transition:transform .35s var(--sb-ease),background .2s}
    .sb-fold:hover{background:rgba(255,255,255,.14)}
    .sb-fold svg,.sb-find svg,.sb-ic,.sb-chev{fill:none;stroke:currentColor;stroke-width:1.9;stroke-linecap:round;stroke-linejoin:round}
    .sb-fold svg{width:14px;height:14px;stroke-width:2.4}
    .sb-firm{margin:2px 10px 8px;display:flex;align-items:center;gap:10px;padding:8px 10px;border-radius:12px;cursor:pointer;
      background:rgba(255,255,255,.05);border:1px solid rgba(255,255,255,.08);color:inherit;font:inherit;text-align:left;transition:background .2s}
    .sb-firm:hover{background:rgba(255,255,255,.1)}
    .sb-ava{flex:none;width:30px;height:30px;border-radius:9px;background:#e8f0fe;color:#0b57d0;font-weight:800;font-size:.8em;display:grid;place-items:center}
    .sb-firmtext{min-width:0;flex:1;display:flex;flex-direction:column}
    .sb-firmtext b{font-size:.93em;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
    .sb-firmtext small{color:var(--sb-dim);font-size:.8em;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
    .sb-find{margin:0 10px 6px;display:flex;align-items:center;gap:10px;height:38px;padding:0 10px;border-radius:11px;color:var(--sb-dim);
      border:1px dashed rgba(255,255,255,.16);background:none;font:inherit;font-size:.92em;cursor:pointer;white-space:nowrap;overflow:hidden}
    .sb-find:hover{color:var(--sb-ink);border-color:rgba(255,255,255,.3)}
    .sb-find svg{width:17px;height:17px;flex:none}
    .sb-find span{flex:1;text-align:left;overflow:hidden;text-overflow:ellipsis}
    .sb-find kbd{font:600 .78em ""Segoe UI"",sans-serif;background:rgba(255,255,255,.1);border-radius:6px;padding:2px 6px;color:var(--sb-ink)}
    .sb-nav{flex:1;overflow-y:auto;overflow-x:hidden;padding:2px 10px 8px;position:relative}
    .sb-lab{font-size:.74em;letter-spacing:.14em;color:var(--sb-faint);font-weight:700;margin:12px 8px 6px;white-space:nowrap;text-transform:uppercase}
    .sb-glide{position:absolute;left:10px;right:10px;height:40px;border-radius:11px;background:var(--sb-hover);opacity:0;pointer-events:none;
      transition:top .26s var(--sb-ease),height .26s var(--sb-ease),opacity .18s}
    .sb-row{position:relative;z-index:1;display:flex;align-items:center;gap:12px;width:100%;height:42px;padding:0 10px;border-radius:11px;
      border:1px solid transparent;background:none;color:var(--sb-ink);font:inherit;cursor:pointer;text-align:left}
    .sb-row:focus-visible,.sb-firm:focus-visible,.sb-find:focus-visible,.sb-fold:focus-visible{outline:2px solid #7aa7ff;outline-offset:1px}
    .sb-ic{flex:none;width:19px;height:19px;opacity:.95}
    /* English, then the second language muted beside it: one line per row keeps the whole menu in view. */
    .sb-txt{flex:1;min-width:0;display:flex;align-items:baseline;gap:8px;line-height:1.3;white-space:nowrap;overflow:hidden;transition:opacity .2s}
    .sb-hi{color:var(--sb-faint);font-size:.86em;overflow:hidden;text-overflow:ellipsis;min-width:0}
    .sb-row.on{background:var(--sb-on);border-color:var(--sb-on-edge);font-weight:650}
    .sb-row.on::before{content:"""";position:absolute;left:-10px;top:10px;bottom:10px;width:3px;border-radius:0 3px 3px 0;background:var(--sb-hl)}
    .sb-child{height:36px;font-size:.94em}
    .sb-dot{flex:none;width:6px;height:6px;margin:0 6px;border-radius:50%;background:var(--sb-faint)}
    .sb-row.on .sb-dot{background:var(--sb-hl);box-shadow:0 0 0 3px color-mix(in srgb,var(--sb-hl) 22%,transparent)}
    /* App colour (2.3.5): the menu takes a deep shade of the chosen accent; blue keeps the navy above. */
    :root[data-accent=""green""] .sb-root{--sb-nav:#0c2a1e;--sb-nav-2:#143a2b;--sb-hl:#6fd3a2;--sb-on:rgba(111,211,162,.16);--sb-on-edge:rgba(111,211,162,.38)}
    :root[data-accent=""saffron""] .sb-root{--sb-nav:#2b1608;--sb-nav-2:#3f220c;--sb-hl:#f5a25c;--sb-on:rgba(245,162,92,.16);--sb-on-edge:rgba(245,162,92,.38)}
    :root[data-accent=""teal""] .sb-root{--sb-nav:#0b2a2e;--sb-nav-2:#123b40;--sb-hl:#6fd6dd;--sb-on:rgba(111,214,221,.16);--sb-on-edge:rgba(111,214,221,.38)}
    :root[data-accent=""green""] body{background:#0c2a1e}:root[data-accent=""teal""] body{background:#0b2a2e}
    :root[data-accent=""saffron""] body{background:#2b1608}
    .sb-badge{flex:none;min-width:20px;height:20px;padding:0 6px;border-radius:999px;background:var(--sb-badge);color:#fff;font-size:.76em;font-weight:700;display:grid;place-items:center}
    .sb-chev{flex:none;width:15px;height:15px;color:var(--sb-dim);transition:transform .3s var(--sb-ease)}
    /* A group's two names stack, so a long second name (""बिक्री और पैसा"") is read whole instead of cut off. */
    .sb-head .sb-txt,.sb-txt.two{flex-direction:column;align-items:flex-start;gap:0;line-height:1.2}
    .sb-txt.two .sb-hi{font-size:.8em;max-width:100%}
    .sb-head .sb-hi{font-size:.8em;max-width:100%}
    .sb-head{height:46px}
    .sb-sep{height:1px;margin:12px 8px 8px;background:rgba(255,255,255,.09)}
    .sb-nav::-webkit-scrollbar{width:6px}
    .sb-nav::-webkit-scrollbar-track{background:transparent}
    .sb-nav::-webkit-scrollbar-thumb{background:rgba(255,255,255,.16);border-radius:999px}
    .sb-nav::-webkit-scrollbar-thumb:hover{background:rgba(255,255,255,.28)}
    .sb-nav::-webkit-scrollbar-button{display:none;height:0}
    .sb-module.open .sb-chev{transform:rotate(90deg)}
    .sb-body{display:grid;grid-template-rows:0fr;transition:grid-template-rows .3s var(--sb-ease)}
    .sb-module.open .sb-body{grid-template-rows:1fr}
    .sb-body>div{overflow:hidden;padding-left:14px}
    .sb-foot{padding:8px 10px 12px;border-top:1px solid rgba(255,255,255,.08)}
    /* A guided tour points here: a pulsing ring and an arrow the operator cannot miss. */
    .sb-row.coach{background:#0d8a80;border-color:#5eead4;animation:sb-pulse 1.1s ease-in-out infinite}
    .sb-coach{flex:none;font-weight:800;color:#fff}
    @keyframes sb-pulse{50%{box-shadow:0 0 0 5px rgba(94,234,212,.35)}}

    /* Icon strip: the shell narrows the window; labels, words and chevrons step aside, counts become dots. */
    .sb-root.mini{padding:10px 6px}
    .sb-root.mini .sb-brand{justify-content:center;padding:14px 0 8px;flex-direction:column;gap:8px}
    .sb-root.mini .sb-word,.sb-root.mini .sb-firmtext,.sb-root.mini .sb-find span,.sb-root.mini .sb-find kbd,
    .sb-root.mini .sb-txt,.sb-root.mini .sb-chev,.sb-root.mini .sb-lab{display:none}
    .sb-root.mini .sb-fold{transform:rotate(180deg)}
    .sb-root.mini .sb-firm,.sb-root.mini .sb-find{margin:2px 6px 8px;justify-content:center;padding:8px 0}
    .sb-root.mini .sb-find{border-style:solid;height:38px}
    .sb-root.mini .sb-nav{padding:2px 6px}
    .sb-root.mini .sb-glide{left:6px;right:6px}
    .sb-root.mini .sb-row{justify-content:center;padding:0}
    .sb-root.mini .sb-body{grid-template-rows:0fr}
    .sb-root.mini .sb-badge{position:absolute;top:6px;right:4px;min-width:9px;width:9px;height:9px;padding:0;font-size:0;box-shadow:0 0 0 2px var(--sb-nav)}
    .sb-root.mini .sb-foot{padding:8px 6px 12px}
    .sb-root.mini .sb-row.on::before{left:-6px}

    @media (prefers-reduced-motion:reduce){
      .sb-root *,.sb-root *::before{transition-duration:.01ms!important;animation-duration:.01ms!important}
    }
</style>");
    }

    /// <summary>
    /// Builds one clickable row for the quick, module or footer lists. The fragment closes over the
    /// row and the snapshot it was given, so it always draws from the data of the render that
    /// created it.
    /// </summary>
    private RenderFragment Row(SidebarRow row, SidebarSnapshot s, bool child) => __builder =>
    {
        // A row can be both selected and the tour target at once; both classes are then applied.
        var isOn = row.Key == s.Selected;
        var isCoach = row.Key == s.Coach;
        __builder.OpenElement(88, "button");
        // A selected child row that is not the tour target gets "sb-row sb-child on " here. The
        // stray spaces are harmless in a class list.
        __builder.AddAttribute(89, "class", "sb-row " + (child ? "sb-child" : "") + " " + (isOn ? "on" : "") + " " + (isCoach ? "coach" : ""));
        __builder.AddAttribute(90, "type", "button");
        __builder.AddAttribute(91, "data-key", row.Key);
        __builder.AddAttribute(92, "title", row.English);
        // A null value makes Blazor omit the attribute, so only the selected row carries
        // aria-current.
        __builder.AddAttribute(93, "aria-current", isOn ? "page" : null);
        // Sends this row's key to the shell, which decides what activating it means and publishes
        // the new selection.
        __builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Bridge.Activate?.Invoke(row.Key)));
        // Child rows show a small dot in place of an icon; the dot turns to the highlight colour
        // when the row is selected.
        if (child)
        {
            __builder.AddMarkupContent(95, "<span class=\"sb-dot\" aria-hidden=\"true\"></span>");
        }
        else
        {
            __builder.OpenElement(96, "svg");
            __builder.AddAttribute(97, "class", "sb-ic");
            __builder.AddAttribute(98, "viewBox", "0 0 24 24");
            __builder.AddAttribute(99, "aria-hidden", "true");
            __builder.OpenElement(100, "path");
            __builder.AddAttribute(101, "d", Icon(row.Key));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(102, "span");
        __builder.AddAttribute(103, "class", "sb-txt");
        __builder.AddContent(104, row.English);
        if (row.Second is { } second)
        {
            __builder.OpenElement(105, "span");
            __builder.AddAttribute(106, "class", "sb-hi");
            __builder.AddContent(107, second);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        if (row.Badge > 0)
        {
            // The home row reads "1 thing to do today" or "3 things to do today". Any other row
            // reads, for example, "5 waiting".
            var noun = row.Key == "home" ? $"{row.Badge} thing{(row.Badge == 1 ? "" : "s")} to do today" : $"{row.Badge} waiting";
            __builder.OpenElement(108, "span");
            __builder.AddAttribute(109, "class", "sb-badge");
            __builder.AddAttribute(110, "title", noun);
            __builder.AddAttribute(111, "aria-label", noun);
            __builder.AddContent(112, row.Badge);
            __builder.CloseElement();
        }
        // The arrow is hidden from screen readers; the pulsing coach class carries the visual cue.
        if (isCoach)
        {
            __builder.AddMarkupContent(113, "<span class=\"sb-coach\" aria-hidden=\"true\">➜</span>");
        }
        __builder.CloseElement();
    };

    /// <summary>
    /// Builds avatar letters. An empty or all-space name gives "T". One word gives its first two
    /// letters in upper case, so "acme" becomes "AC" and "x" becomes "X". Two or more words give
    /// the first letter of each of the first two, so "north star traders" becomes "NS".
    /// </summary>
    private static string Initials(string firm)
    {
        // Dropping empty entries means repeated or leading spaces never produce an empty word,
        // which the indexing below would fail on.
        var parts = firm.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => "T",
            1 => parts[0][..Math.Min(2, parts[0].Length)].ToUpperInvariant(),
            _ => char.ToUpperInvariant(parts[0][0]).ToString() + char.ToUpperInvariant(parts[1][0])
        };
    }

    /// <summary>
    /// Maps a menu key to SVG path data for a 24 by 24 view box. Any key not listed, including row
    /// keys the shell adds later, falls through to the last shape instead of drawing nothing.
    /// </summary>
    private static string Icon(string key) => key switch
    {
        "home" => "M3 11l9-7 9 7v9a1 1 0 01-1 1h-5v-6h-6v6H4a1 1 0 01-1-1z",
        "counter" => "M4 4h16v10H4zM8 20h8M12 14v6",
        "newsale" => "M6 3h12v18l-3-2-3 2-3-2-3 2zM9 8h6M9 12h6",
        "purchase" => "M3 4h2l2.4 11h11l2-8H6.2M10 20a1 1 0 100-2 1 1 0 000 2zM18 20a1 1 0 100-2 1 1 0 000 2z",
        "purchases" => "M2 6h12v10H2zM14 10h4l3 3v3h-7M6.5 19.5a2 2 0 100-4 2 2 0 000 4zM17.5 19.5a2 2 0 100-4 2 2 0 000 4z",
        "expenses" => "M6 4h12M6 9h12M9 4c3.3 0 5.5 1.6 5.5 5S12.3 14 9 14H7.5l8 7",
        "stocksummary" => "M4 5h16v14H4zM8 15v-3M12 15V9M16 15v-5",
        "stock" => "M21 8l-9-5-9 5v8l9 5 9-5zM3 8l9 5 9-5M12 13v8",
        "sales" => "M3 7h18v10H3zM12 15a3 3 0 100-6 3 3 0 000 6z",
        "masters" => "M16 19v-1a4 4 0 00-4-4H7a4 4 0 00-4 4v1M9.5 10a3.5 3.5 0 100-7 3.5 3.5 0 000 7M21 19v-1a4 4 0 00-3-3.9",
        "accounts" => "M4 20V10M10 20V4M16 20v-7M22 20H2",
        "tools" => "M12 15a3 3 0 100-6 3 3 0 000 6zM4 12h2M18 12h2M12 4v2M12 18v2M6.3 6.3l1.4 1.4M16.3 16.3l1.4 1.4M6.3 17.7l1.4-1.4M16.3 7.7l1.4-1.4",
        "toolbox" => "M14.7 6.3a4 4 0 00-5.4 5.4L3 18l3 3 6.3-6.3a4 4 0 005.4-5.4l-2.5 2.5-2.4-.6-.6-2.4z",
        "support" => "M12 21a9 9 0 100-18 9 9 0 000 18zM9.5 9a2.5 2.5 0 015 .8c0 1.7-2.5 2.2-2.5 3.7M12 17h.01",
        _ => "M6 3h9l3 3v15H6zM9 11h6M9 15h6"
    };
}
