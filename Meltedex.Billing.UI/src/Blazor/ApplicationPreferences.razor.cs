/*
 * Shows one login's display, menu, billing and printing choices, and keeps every edit in a working
 * copy until Save. OnInitialized reads the draft from SidebarPreferenceStore under the login name,
 * and reads the installed and saved printers from DesktopPrinterChoice. BuildRenderTree draws
 * radio groups, a range, a switch and two selects. Their handlers write straight into _draft or
 * the two printer-name fields, and each event re-renders the screen from those fields. Save writes
 * both stores, reloads the draft, passes the new text size and accent to page script, sets the
 * notice and raises Saved. ResetDefaults only replaces the draft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Microsoft.JSInterop;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public class ApplicationPreferences : ComponentBase
{
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private AppSession Session { get; set; } = default!;

    /// <summary>
    /// Raised at the end of Save, after both stores are written and both script calls have
    /// finished. If either script call throws, it is not raised, and Reset never raises it.
    /// </summary>
    [Parameter]
    public Action? Saved { get; set; }

    /// <summary>
    /// One entry per accent, drawn as swatches in this order. Surface feeds --sw (border, ring,
    /// tick, header tint), Nav feeds the mini menu strip and Button the mini button. Blue and
    /// AllBlue share Surface and Nav and differ only in Button.
    /// </summary>
    private static readonly (AppAccent Value, string Name, string Surface, string Nav, string Button)[] Accents =
    {
        (AppAccent.Blue, "Classic (existing)", "#0b57d0", "#0f1a33", "#0b6b45"),
        (AppAccent.AllBlue, "Blue", "#0b57d0", "#0f1a33", "#0b57d0"),
        (AppAccent.Green, "Green", "#0f7a4a", "#0c2a1e", "#0f7a4a"),
        (AppAccent.Saffron, "Saffron (Kesariya)", "#c2530a", "#2b1608", "#c2530a"),
        (AppAccent.Teal, "Teal", "#0f6f78", "#0b2a2e", "#0f6f78")
    };

    /// <summary>
    /// Menu opening choices, drawn as segment buttons in array order; Value is what a click writes
    /// into the draft.
    /// </summary>
    private static readonly (SidebarDisplayMode Value, string Name, string Help)[] SidebarModes =
    {
        (SidebarDisplayMode.Expanded, "Full", "Show icons and labels."),
        (SidebarDisplayMode.Compact, "Icons", "Show icons and tooltips."),
        (SidebarDisplayMode.Hidden, "Hidden", "Open it from the left-edge button.")
    };

    /// <summary>
    /// Text size choices in display order; Save later maps the chosen Value to the string sent to
    /// dalrovioTextSize.apply.
    /// </summary>
    private static readonly (ApplicationTextSize Value, string Name, string Help)[] TextSizes =
    {
        (ApplicationTextSize.Normal, "Normal", "Standard labels, text fields and buttons."),
        (ApplicationTextSize.Large, "Large", "Larger labels and controls without changing screen zoom."),
        (ApplicationTextSize.ExtraLarge, "Extra large", "Largest labels and controls; dense screens may need scrolling.")
    };

    /// <summary>
    /// Emitted as raw markup after the footer on every render, and its selectors target the pref*,
    /// seg, swatch and widthline classes used below. Radio and checkbox inputs are shrunk to 1px
    /// with zero opacity but stay focusable, so :focus-within on their label draws the focus ring.
    /// The on class, set from the draft, is what paints a choice as selected. The first .prefgroup
    /// spans both grid columns, and below 900px the grid falls to one column.
    /// </summary>
    private const string PageStyle =
        "<style>\r\n" +
        ".prefapp{display:flex;flex-direction:column;height:100%;max-width:none;background:var(--bg)}\r\n" +
        ".prefapp .bar h1 .hi{font-size:14px;color:var(--dim);font-weight:550}\r\n" +
        ".prefwrap{flex:1 1 auto;min-height:0;overflow:auto;width:min(1040px,calc(100% - 28px));margin:12px auto;padding-bottom:5px}\r\n" +
        ".prefgroups{display:grid;grid-template-columns:repeat(2,minmax(0,1fr));gap:14px;align-items:start}\r\n" +
        "@media(max-width:900px){.prefgroups{grid-template-columns:1fr}}\r\n" +
        ".prefgroup{background:var(--panel);border:1px solid var(--edge-2);border-radius:12px;overflow:hidden}\r\n" +
        ".prefgroup>h2{margin:0;padding:10px 14px;font-size:14.5px;font-weight:800;color:var(--ink);background:var(--row);border-bottom:1px solid var(--edge)}\r\n" +
        ".prefgroup:first-child{grid-column:1/-1}\r\n" +
        ".prefcol{display:flex;flex-direction:column;gap:14px;min-width:0}\r\n" +
        "/* A choice group is as wide as its choices, never a long empty pill to the edge (2.3.5 VM). */\r\n" +
        ".prefrow>.seg{justify-self:start}\r\n" +
        ".prefnotice{margin-bottom:10px;padding:8px 11px;border:1px solid var(--ok);border-radius:9px;background:var(--ok-bg);color:var(--ok);font-weight:750}\r\n" +
        ".prefrows{background:var(--panel);border:1px solid var(--edge-2);border-radius:11px}\r\n" +
        ".prefrow{display:grid;grid-template-columns:150px minmax(0,1fr);align-items:center;gap:12px;padding:10px 14px;border-top:1px solid var(--edge)}\r\n" +
        ".prefgroup>h2+.prefrow{border-top:0}\r\n" +
        ".prefname{font-size:14px;font-weight:700;color:var(--ink);cursor:help}\r\n" +
        ".seg{display:inline-flex;flex-wrap:wrap;border:1.5px solid var(--edge-2);border-radius:9px;overflow:hidden;background:var(--panel)}\r\n" +
        ".seg label{position:relative;display:flex;align-items:center;min-height:34px;padding:0 14px;font-size:13.5px;font-weight:650;\r\n" +
        "  color:var(--ink);cursor:pointer;border-right:1px solid var(--edge-2)}\r\n" +
        ".seg label:last-child{border-right:0}\r\n" +
        ".seg label input{position:absolute;opacity:0;width:1px;height:1px;margin:0}\r\n" +
        ".seg label.on{background:var(--focus);color:#fff}\r\n" +
        ".seg label:hover:not(.on){background:var(--focus-bg)}\r\n" +
        ".seg label:focus-within{outline:2px solid var(--focus);outline-offset:-3px}\r\n" +
        "/* Colour: each choice is a small picture of the app in it - the menu, a header band, a button - with its name and a tick. */\r\n" +
        ".swatches{display:flex;flex-wrap:wrap;gap:10px}\r\n" +
        ".swatch{position:relative;display:flex;flex-direction:column;gap:6px;width:150px;padding:8px;border:2px solid var(--edge-2);border-radius:11px;\r\n" +
        "  background:var(--panel);cursor:pointer}\r\n" +
        ".swatch:hover{border-color:var(--sw)}\r\n" +
        ".swatch.on{border-color:var(--sw);box-shadow:0 0 0 3px color-mix(in srgb,var(--sw) 22%,transparent)}\r\n" +
        ".swatch:focus-within{outline:2px solid var(--sw);outline-offset:2px}\r\n" +
        ".swatch input{position:absolute;opacity:0;width:1px;height:1px;margin:0}\r\n" +
        ".swmini{display:flex;height:62px;border-radius:7px;overflow:hidden;border:1px solid var(--edge)}\r\n" +
        ".swnav{width:30px;background:var(--sw-nav)}\r\n" +
        ".swmini>span{flex:1;display:flex;flex-direction:column;gap:5px;padding:6px;background:#f4f7fb}\r\n" +
        ".swhead{height:9px;border-radius:3px;background:color-mix(in srgb,var(--sw) 22%,#fff)}\r\n" +
        ".swline{height:6px;border-radius:3px;background:#dde3ed}.swline.short{width:65%}\r\n" +
        ".swbtn{margin-top:auto;height:12px;width:48px;border-radius:4px;background:var(--sw-btn)}\r\n" +
        ".swname{font-size:13.5px;font-weight:750;color:var(--ink)}\r\n" +
        ".swtick{position:absolute;top:6px;right:6px;width:22px;height:22px;border-radius:50%;background:var(--sw);color:#fff;\r\n" +
        "  display:grid;place-items:center;font-size:13px}\r\n" +
        ".printersel{max-width:340px;min-height:36px;border:var(--field-compact-border);border-radius:var(--field-compact-radius);\r\n" +
        "  background:var(--input);color:var(--ink);padding:3px 8px;font:inherit;font-size:13.5px}\r\n" +
        ".printersel:focus{outline:none;border-color:var(--focus);box-shadow:var(--field-ring)}\r\n" +
        ".seg label.on:focus-within{outline-color:#fff}\r\n" +
        ".widthline{display:flex;align-items:center;gap:12px}\r\n" +
        ".widthline input{flex:1 1 auto;max-width:320px;accent-color:var(--focus)}\r\n" +
        ".widthline output{font:750 13px var(--mono);white-space:nowrap}\r\n" +
        ".prefswitch{display:inline-flex;align-items:center;gap:9px;font-size:13.5px;font-weight:650;cursor:pointer;position:relative}\r\n" +
        ".prefswitch input{position:absolute;opacity:0;width:1px;height:1px;margin:0}\r\n" +
        ".prefswitch i{width:40px;height:22px;border-radius:11px;background:var(--edge-2);position:relative;transition:background .15s}\r\n" +
        ".prefswitch i::after{content:\"\";position:absolute;left:3px;top:3px;width:16px;height:16px;border-radius:50%;background:var(--panel);transition:left .15s}\r\n" +
        ".prefswitch input:checked+i{background:var(--ok)}\r\n" +
        ".prefswitch input:checked+i::after{left:21px}\r\n" +
        ".prefswitch input:focus-visible+i{outline:2px solid var(--focus);outline-offset:2px}\r\n" +
        ".prefactions{flex:none;display:flex;justify-content:flex-end;gap:10px;padding:12px 20px;border-top:1px solid var(--edge);background:var(--panel)}\r\n" +
        ".prefactions button{min-height:42px;padding:0 18px;border-radius:9px;font:750 14px var(--ui);cursor:pointer}\r\n" +
        ".prefactions .secondary{border:1px solid var(--edge-2);background:var(--panel);color:var(--ink)}\r\n" +
        ".prefactions .primary{border:1px solid var(--action);background:var(--action);color:#fff}\r\n" +
        ".prefactions kbd{margin-left:7px}\r\n" +
        "@media (prefers-reduced-motion:reduce){.prefswitch i,.prefswitch i::after{transition:none}}\r\n" +
        "@media(max-width:640px){.prefrow{grid-template-columns:1fr;gap:6px}.prefwrap{width:calc(100% - 18px);margin:9px auto}}\r\n" +
        "</style>";

    /// <summary>
    /// Working copy that every control reads and writes. It is replaced as a whole on init, save
    /// and reset, and nothing reaches the store until Save.
    /// </summary>
    private SidebarPreference _draft = new();
    /// <summary>
    /// Only Save and ResetDefaults set this, and nothing clears it, so a message stays visible
    /// through later edits.
    /// </summary>
    private string? _notice;

    // Desktop printer choice (not part of the sidebar preference).
    private IReadOnlyList<string> _printers = Array.Empty<string>();
    /// <summary>
    /// Empty means Auto. The Auto option carries an empty value, and Save turns a blank name into
    /// null before storing it.
    /// </summary>
    private string _a4Printer = "";
    private string _thermalPrinter = "";

    /// <summary>The login name shown in this screen, and the key for its preferences.</summary>
    private string LoginName => Session.CurrentUser?.Username ?? "Current user";

    /// <summary>
    /// Decides only whether the Billing section is drawn. Without the permission, the draft's
    /// ShowPurchaseCost stays as loaded and Save writes it back unchanged.
    /// </summary>
    private bool CanSeeCost => Session.Can("AccountsReports", PermissionAction.View);

    /// <summary>
    /// Builds one segment choice as a label wrapping a radio input, so a click anywhere on the
    /// label selects it. Options of one group must share group so the browser keeps one checked,
    /// and id must be unique on the page.
    /// </summary>
    private RenderFragment Seg(string id, string group, string text, bool on, Action choose)
    {
        return builder =>
        {
            // Every option uses these same sequence numbers, which works because each fragment is
            // diffed as its own region.
            builder.OpenElement(177, "label");
            builder.AddAttribute(178, "class", on ? "on" : "");
            builder.OpenElement(179, "input");
            builder.AddAttribute(180, "id", id);
            builder.AddAttribute(181, "type", "radio");
            builder.AddAttribute(182, "name", group);
            builder.AddAttribute(183, "checked", on);
            // The callback is bound to this component, so after choose updates the draft Blazor
            // re-renders and the on class moves to the new choice.
            builder.AddAttribute(184, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, choose));
            builder.CloseElement();
            builder.AddContent(185, text);
            builder.CloseElement();
        };
    }

    /// <summary>
    /// Rebuilds the whole screen from _draft, _printers, the printer fields and _notice on each
    /// render. The fixed sequence numbers let the diff pair each element with its counterpart from
    /// the previous render, so loop bodies reuse the same numbers for every item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app prefapp");
        builder.AddMarkupContent(2, "<div class=\"bar\"><h1>Application preferences <span class=\"hi\">ऐप की सेटिंग</span></h1>\r\n    <span class=\"chip\">For this login · इस लॉगिन के लिए</span>\r\n    <span class=\"sp\"></span></div>\r\n\r\n  ");

        builder.OpenElement(3, "main");
        builder.AddAttribute(4, "class", "prefwrap");

        // Appears only once Save or Reset has set a message. The status role with polite aria-live
        // lets screen readers announce it without moving focus.
        if (!string.IsNullOrWhiteSpace(_notice))
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "prefnotice");
            builder.AddAttribute(7, "role", "status");
            builder.AddAttribute(8, "aria-live", "polite");
            builder.AddContent(9, _notice);
            builder.CloseElement();
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "prefgroups");
        // With no signed-in user, this reads "Preferences for Current user".
        builder.AddAttribute(12, "aria-label", "Preferences for " + LoginName);

        // Appearance
        builder.OpenElement(13, "section");
        builder.AddAttribute(14, "class", "prefgroup");
        builder.AddAttribute(15, "aria-labelledby", "prefGroupLook");
        builder.AddMarkupContent(16, "<h2 id=\"prefGroupLook\">Appearance</h2>\r\n      ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "prefrow");
        builder.AddMarkupContent(19, "<span class=\"prefname\" id=\"prefAccentName\" title=\"The colour of buttons, tabs, table headers and the menu. Paid, due and cancelled colours and your printed bills do not change.\">Colour</span>\r\n        ");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "swatches");
        builder.AddAttribute(22, "role", "radiogroup");
        builder.AddAttribute(23, "aria-labelledby", "prefAccentName");
        foreach (var accent in Accents)
        {
            // Each swatch's lambda captures this local, so a click writes that swatch's own
            // accent.
            AppAccent choice = accent.Value;
            bool selected = _draft.Accent == choice;
            builder.OpenElement(24, "label");
            // Becomes "swatch on" for the chosen accent, which the CSS draws with a coloured
            // border and ring.
            builder.AddAttribute(25, "class", "swatch " + (selected ? "on" : ""));
            // Per-swatch custom properties. For the Teal entry, --sw, --sw-nav and --sw-btn take
            // its Surface, Nav and Button values, so one set of CSS rules draws each preview in
            // its own colours.
            builder.AddAttribute(26, "style", "--sw:" + accent.Surface + ";--sw-nav:" + accent.Nav + ";--sw-btn:" + accent.Button);
            builder.OpenElement(27, "input");
            builder.AddAttribute(28, "id", "prefAccent" + choice.ToString());
            builder.AddAttribute(29, "type", "radio");
            builder.AddAttribute(30, "name", "accent");
            builder.AddAttribute(31, "checked", selected);
            // Only the draft changes here. The app keeps its current colour until Save passes the
            // accent to dalrovioAccent.apply.
            builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { _draft.Accent = choice; }));
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n              ");
            builder.AddMarkupContent(34, "<span class=\"swmini\" aria-hidden=\"true\"><i class=\"swnav\"></i><span><i class=\"swhead\"></i><i class=\"swline\"></i><i class=\"swline short\"></i><i class=\"swbtn\"></i></span></span>\r\n              ");
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "swname");
            builder.AddContent(37, accent.Name);
            builder.CloseElement();
            // Only the chosen swatch gets the tick. It is hidden from screen readers because the
            // checked radio already carries that state.
            if (selected)
            {
                builder.AddMarkupContent(38, "<b class=\"swtick\" aria-hidden=\"true\">✓</b>");
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(39, "\r\n      ");
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "prefrow");
        builder.AddMarkupContent(42, "<span class=\"prefname\" id=\"prefTextName\" title=\"Text, fields and buttons throughout the app. Larger sizes may need scrolling on dense screens. To zoom the whole screen, use the Aa button at the top.\">Text &amp; button size</span>\r\n        ");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "seg");
        builder.AddAttribute(45, "role", "radiogroup");
        builder.AddAttribute(46, "aria-labelledby", "prefTextName");
        foreach (var textSize in TextSizes)
        {
            ApplicationTextSize size = textSize.Value;
            // The id comes from the enum name, so ExtraLarge gives prefTextExtraLarge. All three
            // options share the group textSize, and the lambda captures the per-iteration size.
            builder.AddContent(47, Seg($"prefText{size}", "textSize", textSize.Name, _draft.TextSize == size, () => { _draft.TextSize = size; }));
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(48, "\r\n\r\n    ");

        // Menu and billing column
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "prefcol");

        builder.OpenElement(51, "section");
        builder.AddAttribute(52, "class", "prefgroup");
        builder.AddAttribute(53, "aria-labelledby", "prefGroupMenu");
        builder.AddMarkupContent(54, "<h2 id=\"prefGroupMenu\">Menu</h2>\r\n      ");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "prefrow");
        builder.AddMarkupContent(57, "<span class=\"prefname\" id=\"prefMenuName\" title=\"How much of the menu is shown. Permissions always apply; Ctrl+K still finds every screen.\">Show</span>\r\n        ");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "seg");
        builder.AddAttribute(60, "role", "radiogroup");
        builder.AddAttribute(61, "aria-labelledby", "prefMenuName");
        // Both options share the group featureMode. Each shows as on only when the draft holds its
        // value.
        builder.AddContent(62, Seg("prefAllFeatures", "featureMode", "All features", _draft.FeatureMode == NavigationFeatureMode.AllFeatures, () => { _draft.FeatureMode = NavigationFeatureMode.AllFeatures; }));
        builder.AddMarkupContent(63, "\r\n          ");
        builder.AddContent(64, Seg("prefEssentials", "featureMode", "Essentials", _draft.FeatureMode == NavigationFeatureMode.Essentials, () => { _draft.FeatureMode = NavigationFeatureMode.Essentials; }));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(65, "\r\n      ");
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "prefrow");
        builder.AddMarkupContent(68, "<span class=\"prefname\" id=\"prefSidebarName\" title=\"How the menu opens. Billing screens can still collapse it for more room.\">On start</span>\r\n        ");
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "seg");
        builder.AddAttribute(71, "role", "radiogroup");
        builder.AddAttribute(72, "aria-labelledby", "prefSidebarName");
        foreach (var sidebarMode in SidebarModes)
        {
            SidebarDisplayMode mode = sidebarMode.Value;
            // Ids follow the enum names, so Compact gives prefSidebarCompact.
            builder.AddContent(73, Seg($"prefSidebar{mode}", "sidebarMode", sidebarMode.Name, _draft.Mode == mode, () => { _draft.Mode = mode; }));
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(74, "\r\n      ");
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "prefrow");
        builder.AddMarkupContent(77, "<label class=\"prefname\" for=\"prefSidebarWidth\" title=\"A wider menu when labels are getting cut.\">Width</label>\r\n        ");
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "widthline");
        builder.OpenElement(80, "input");
        builder.AddAttribute(81, "id", "prefSidebarWidth");
        builder.AddAttribute(82, "type", "range");
        // The slider only yields multiples of 10 from 240 to 360, so it can reach 240, 250 up to
        // 360. Reset's 330 lies on this grid.
        builder.AddAttribute(83, "min", 240);
        builder.AddAttribute(84, "max", 360);
        builder.AddAttribute(85, "step", "10");
        builder.AddAttribute(86, "value", BindConverter.FormatValue(_draft.ExpandedWidth, culture: null));
        // Bound on oninput rather than onchange, so the draft and the px readout follow the thumb
        // while it is dragged. The binder converts the posted text back to ExpandedWidth's type.
        builder.AddAttribute(87, "oninput", EventCallback.Factory.CreateBinder(this, value => { _draft.ExpandedWidth = value; }, _draft.ExpandedWidth, culture: null));
        // Marks value as an attribute the input changes itself, so the renderer keeps its record
        // in step with where the user dragged.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(88, "\r\n          ");
        builder.OpenElement(89, "output");
        builder.AddAttribute(90, "for", "prefSidebarWidth");
        // Live readout, for example "330 px" right after Reset, redrawn on every input event.
        builder.AddContent(91, _draft.ExpandedWidth);
        builder.AddContent(92, " px");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Without AccountsReports view permission the Billing section is not rendered at all, and
        // Menu stands alone in the column.
        if (CanSeeCost)
        {
            builder.OpenElement(93, "section");
            builder.AddAttribute(94, "class", "prefgroup");
            builder.AddAttribute(95, "aria-labelledby", "prefGroupBilling");
            builder.AddMarkupContent(96, "<h2 id=\"prefGroupBilling\">Billing</h2>\r\n        ");
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "prefrow");
            builder.AddMarkupContent(99, "<label class=\"prefname\" for=\"prefShowCost\" title=\"Sale and Counter Bill show what an item cost beside its price. Never printed.\">Show purchase cost</label>\r\n          ");
            builder.OpenElement(100, "label");
            builder.AddAttribute(101, "class", "prefswitch");
            builder.OpenElement(102, "input");
            builder.AddAttribute(103, "id", "prefShowCost");
            builder.AddAttribute(104, "type", "checkbox");
            builder.AddAttribute(105, "role", "switch");
            builder.AddAttribute(106, "checked", _draft.ShowPurchaseCost);
            builder.AddAttribute(107, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // A checkbox change carries a bool. Any other value counts as off, so the flag is
                // set only when the box reports true.
                _draft.ShowPurchaseCost = e.Value is bool isOn && isOn;
            }));
            builder.CloseElement();
            builder.AddMarkupContent(108, "\r\n            <i aria-hidden=\"true\"></i>");
            builder.OpenElement(109, "span");
            // Mirrors the draft rather than the input, so the label flips on the re-render after
            // the change.
            builder.AddContent(110, _draft.ShowPurchaseCost ? "On" : "Off");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // Closes the column holding Menu and, when permitted, Billing.
        builder.CloseElement();

        builder.AddMarkupContent(111, "\r\n\r\n    ");

        // Printing
        builder.OpenElement(112, "section");
        builder.AddAttribute(113, "class", "prefgroup");
        builder.AddAttribute(114, "aria-labelledby", "prefGroupPrint");
        builder.AddMarkupContent(115, "<h2 id=\"prefGroupPrint\">Printing</h2>\r\n      ");

        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "prefrow");
        builder.AddMarkupContent(118, "<span class=\"prefname\" id=\"prefPosName\" title=\"What Print does on the POS counter screen.\">POS bills</span>\r\n        ");
        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "seg");
        builder.AddAttribute(121, "role", "radiogroup");
        builder.AddAttribute(122, "aria-labelledby", "prefPosName");
        // POS and Sale screens keep separate print formats. These two options share one group name
        // and write only PosBillPrint.
        builder.AddContent(123, Seg("prefPosPrintA4", "PosBillPrint", "A4", _draft.PosBillPrint == BillPrintPreference.A4, () => { _draft.PosBillPrint = BillPrintPreference.A4; }));
        builder.AddMarkupContent(124, "\r\n          ");
        builder.AddContent(125, Seg("prefPosPrintThermal", "PosBillPrint", "Thermal", _draft.PosBillPrint == BillPrintPreference.Thermal, () => { _draft.PosBillPrint = BillPrintPreference.Thermal; }));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(126, "\r\n      ");
        builder.OpenElement(127, "div");
        builder.AddAttribute(128, "class", "prefrow");
        builder.AddMarkupContent(129, "<span class=\"prefname\" id=\"prefSaleName\" title=\"What Print does on the Sale (detailed bill) screen.\">Sale bills</span>\r\n        ");
        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "seg");
        builder.AddAttribute(132, "role", "radiogroup");
        builder.AddAttribute(133, "aria-labelledby", "prefSaleName");
        builder.AddContent(134, Seg("prefSalePrintA4", "SaleBillPrint", "A4", _draft.SaleBillPrint == BillPrintPreference.A4, () => { _draft.SaleBillPrint = BillPrintPreference.A4; }));
        builder.AddMarkupContent(135, "\r\n          ");
        builder.AddContent(136, Seg("prefSalePrintThermal", "SaleBillPrint", "Thermal", _draft.SaleBillPrint == BillPrintPreference.Thermal, () => { _draft.SaleBillPrint = BillPrintPreference.Thermal; }));
        builder.CloseElement();
        builder.CloseElement();

        // The two printer rows differ only in id, label and which field they use, so one loop
        // draws both. IsA4 picks the field for both reading and writing.
        var papers = new (string Id, string Label, bool IsA4)[]
        {
            ("prefA4Printer", "A4 printer", true),
            ("prefThermalPrinter", "Thermal printer", false)
        };
        foreach (var paper in papers)
        {
            // The stored name for this row, used both as the select's value and for the
            // not-connected check.
            string current = paper.IsA4 ? _a4Printer : _thermalPrinter;
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "prefrow");
            builder.OpenElement(139, "label");
            builder.AddAttribute(140, "class", "prefname");
            builder.AddAttribute(141, "for", paper.Id);
            builder.AddAttribute(142, "title", "Used by every screen that prints on this paper.");
            builder.AddContent(143, paper.Label);
            builder.CloseElement();
            builder.AddMarkupContent(144, "\r\n          ");
            builder.OpenElement(145, "select");
            builder.AddAttribute(146, "id", paper.Id);
            builder.AddAttribute(147, "class", "printersel");
            // Selects the option whose value equals the stored name, so an empty string selects
            // Auto.
            builder.AddAttribute(148, "value", current);
            // The handler captures this iteration's paper, so the A4 select writes _a4Printer and
            // the thermal select writes _thermalPrinter. The chosen option value is stored as-is,
            // and null becomes empty.
            builder.AddAttribute(149, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                if (paper.IsA4)
                {
                    _a4Printer = e.Value?.ToString() ?? string.Empty;
                    return;
                }
                _thermalPrinter = e.Value?.ToString() ?? string.Empty;
            }));
            builder.OpenElement(150, "option");
            // Auto gets a value attribute with no text, so picking it stores an empty name, which
            // Save saves as null.
            builder.AddAttribute(151, "value");
            builder.AddContent(152, "Auto");
            builder.CloseElement();
            // A saved name missing from _printers, compared ignoring case, still gets its own
            // option. It is labelled with the name followed by "(not connected)", so the select
            // keeps showing it and Save keeps it unless the user picks another.
            if (!string.IsNullOrEmpty(current) && !_printers.Contains(current, StringComparer.OrdinalIgnoreCase))
            {
                builder.OpenElement(153, "option");
                builder.AddAttribute(154, "value", current);
                builder.AddContent(155, current);
                builder.AddContent(156, " (not connected)");
                builder.CloseElement();
            }
            // Installed printers follow in the order Installed returned them.
            foreach (string printer in _printers)
            {
                builder.OpenElement(157, "option");
                builder.AddAttribute(158, "value", printer);
                builder.AddContent(159, printer);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(160, "\r\n\r\n  ");
        builder.OpenElement(161, "footer");
        builder.AddAttribute(162, "class", "prefactions");
        builder.OpenElement(163, "button");
        builder.AddAttribute(164, "id", "resetApplicationPreferences");
        builder.AddAttribute(165, "class", "secondary");
        // Both buttons use click handlers bound to this component, so the screen redraws after
        // each with the new draft and notice.
        builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetDefaults));
        builder.AddContent(167, "Reset");
        builder.CloseElement();
        builder.AddMarkupContent(168, "\r\n    ");
        builder.OpenElement(169, "button");
        builder.AddAttribute(170, "id", "saveApplicationPreferences");
        builder.AddAttribute(171, "class", "primary");
        // Save is async. The screen re-renders when Save first awaits and again when it completes,
        // and only the final render shows the notice.
        builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddContent(173, "Save ");
        builder.AddMarkupContent(174, "<kbd>Ctrl+S</kbd>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(175, "\r\n\r\n");
        // A constant string, so the diff finds this markup unchanged on each render.
        builder.AddMarkupContent(176, PageStyle);
    }

    /// <summary>
    /// Runs once before the first render, so the first draw already shows the stored choices.
    /// </summary>
    protected override void OnInitialized()
    {
        // The draft is the Clone of what the store returns for this login name. Controls edit only
        // this object, and the store is written only in Save.
        _draft = SidebarPreferenceStore.Load(LoginName).Clone();
        // Read only here, so printers added while the screen is open appear only after it is
        // opened again.
        _printers = DesktopPrinterChoice.Installed();
        // Null saved names become empty strings, which the selects show as Auto.
        _a4Printer = DesktopPrinterChoice.Saved(PrinterPaper.A4) ?? "";
        _thermalPrinter = DesktopPrinterChoice.Saved(PrinterPaper.Thermal) ?? "";
    }

    private async Task Save()
    {
        // Stored under LoginName, the same key used to load it. With no signed-in user, that key
        // is "Current user".
        SidebarPreferenceStore.Save(LoginName, _draft);
        // A blank or whitespace-only name is saved as null, which the screen reads back as Auto.
        DesktopPrinterChoice.Save(PrinterPaper.A4, string.IsNullOrWhiteSpace(_a4Printer) ? null : _a4Printer);
        DesktopPrinterChoice.Save(PrinterPaper.Thermal, string.IsNullOrWhiteSpace(_thermalPrinter) ? null : _thermalPrinter);
        // Reloads what the store now holds, so the draft and the script calls below use the stored
        // values rather than the edited object.
        _draft = SidebarPreferenceStore.Load(LoginName).Clone();
        // Large sends "large", ExtraLarge sends "extra-large", and Normal or any other value sends
        // "normal". true is passed as the second argument.
        await JS.InvokeVoidAsync("dalrovioTextSize.apply", _draft.TextSize switch
        {
            ApplicationTextSize.Large => "large",
            ApplicationTextSize.ExtraLarge => "extra-large",
            _ => "normal"
        }, true);
        // The text size is applied before the accent. If either call throws, the notice and Saved
        // below are skipped even though both stores were already written.
        await JS.InvokeVoidAsync("dalrovioAccent.apply", AccentName(_draft.Accent));
        _notice = "Preferences saved for this login.";
        // Null-conditional, so Save still works when no handler is attached.
        Saved?.Invoke();
    }

    /// <summary>
    /// Lowercases the enum name with the invariant culture, so AllBlue gives "allblue" and Saffron
    /// gives "saffron".
    /// </summary>
    internal static string AccentName(AppAccent accent) => accent.ToString().ToLowerInvariant();

    /// <summary>
    /// Replaces the draft with fixed values but writes nothing, and leaves both printer names as
    /// they are. Accent is not assigned here, so it takes whatever a new SidebarPreference starts
    /// with.
    /// </summary>
    private void ResetDefaults()
    {
        // ExpandedGroup and DefaultBillPrint have no control on this screen, but Reset followed by
        // Save writes these values for them too.
        _draft = new SidebarPreference
        {
            FeatureMode = NavigationFeatureMode.AllFeatures,
            Mode = SidebarDisplayMode.Expanded,
            ExpandedWidth = 330,
            ExpandedGroup = "sales",
            TextSize = ApplicationTextSize.Normal,
            DefaultBillPrint = BillPrintPreference.A4,
            PosBillPrint = BillPrintPreference.Thermal,
            SaleBillPrint = BillPrintPreference.A4,
            ShowPurchaseCost = false
        };
        // Tells the user nothing is stored yet. Leaving the screen without pressing Save keeps the
        // old stored preferences.
        _notice = "Defaults selected. Press Save to apply them.";
    }
}
