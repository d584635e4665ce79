/*
 * Renders the page coach's visible shortcuts as a row of split buttons, followed by an optional
 * hint chip. BuildRenderTree asks Segments to split the items into runs. Each ungrouped item is
 * its own run, and consecutive items with the same group name share a labelled group. Btn draws
 * each item. For a primary item it consults Coach.Busy() on every render. Clicks go through Invoke
 * or InvokeMenu, which await the item's action and then raise OnInvoked. _openMenu is the only
 * component state, and it records which single item's option menu is showing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// HTML rendering of the key-shortcut bar. It renders the shortcuts supplied by the
/// page's <see cref="HtmlShortcutCoach"/>, groups consecutive items that share a
/// group name, and runs an item's action when it is clicked.
///
/// <para><b>The primary button may carry a busy state.</b> While busy it is
/// disabled and shows a <c>.bspin</c> spinner in place of its icon.</para>
/// </summary>
public class HtmlShortcutBar : ComponentBase
{
    /// <summary>The bar contributions made by the page workspace. Required.</summary>
    [Parameter, EditorRequired] public HtmlShortcutCoach Coach { get; set; } = null!;

    /// <summary>The quiet muted trailing cue.</summary>
    [Parameter] public string? Hint { get; set; }

    /// <summary>Raised after an item's action, so the page can refresh what that action
    /// changed.</summary>
    [Parameter] public EventCallback OnInvoked { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "keys");
        foreach (var segment in Segments())
        {
            // A null-group segment always holds exactly one item, because Segments never appends
            // to a run whose key is null.
            if (segment.Group == null)
            {
                builder.AddContent(2, Btn(segment.Items[0]));
            }
            else
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "kgroup");
                builder.AddAttribute(5, "role", "group");
                builder.AddAttribute(6, "aria-label", segment.Group);
                // A group name made only of whitespace still produces the group wrapper and
                // aria-label, but no visible label span.
                if (!string.IsNullOrWhiteSpace(segment.Group))
                {
                    builder.OpenElement(7, "span");
                    builder.AddAttribute(8, "class", "kglabel");
                    builder.AddContent(9, segment.Group);
                    builder.CloseElement();
                }
                foreach (var item in segment.Items)
                {
                    builder.AddContent(10, Btn(item));
                }
                builder.CloseElement();
            }
        }
        // This empty span is always emitted, so it always sits between the last button and the
        // optional hint chip.
        builder.AddMarkupContent(11, "<span class=\"sp\"></span>");
        if (!string.IsNullOrWhiteSpace(Hint))
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "chip");
            builder.AddContent(14, Hint);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Btn takes an item and returns a fragment. Sequence numbers restart at 0 inside each fragment
    /// because it has its own builder scope.
    /// </summary>
    private RenderFragment<HtmlShortcut> Btn => item => row =>
    {
        row.OpenElement(0, "span");
        row.AddAttribute(1, "class", $"keysplit {(item.HiddenOnNarrow() ? "narrowhide" : "")}");
        row.OpenElement(2, "button");
        row.AddAttribute(3, "id", item.DomId);
        // For example, a primary item while busy gets "hot primary busy", and a non-primary item
        // gets an empty class apart from spaces.
        row.AddAttribute(4, "class", $"{(item.Primary ? "hot primary" : "")} {(item.Primary && Coach.Busy() ? "busy" : "")}");
        row.AddAttribute(5, "title", item.Gesture.Display);
        // Passing null makes Blazor omit the attribute, so aria-busy only appears on a busy
        // primary button.
        row.AddAttribute(6, "aria-busy", item.Primary && Coach.Busy() ? "true" : null);
        // A false value omits the disabled attribute. The primary button is also disabled while
        // the coach reports busy.
        row.AddAttribute(7, "disabled", !item.Enabled() || (item.Primary && Coach.Busy()));
        row.AddAttribute(8, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Invoke(item)));
        if (item.Primary && Coach.Busy())
        {
            row.AddMarkupContent(9, "<span class=\"bspin\" aria-hidden=\"true\"></span>");
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(item.Icon))
            {
                row.OpenElement(10, "span");
                row.AddContent(11, item.Icon);
                row.CloseElement();
            }
        }
        if (item.ShortLabel is { } shortLabel)
        {
            // Long and short label variants; the stylesheet decides which is visible.
            row.OpenElement(12, "span");
            row.AddAttribute(13, "class", "klong");
            row.AddContent(14, item.Label);
            row.CloseElement();
            row.OpenElement(15, "span");
            row.AddAttribute(16, "class", "kshort");
            row.AddContent(17, shortLabel);
            row.CloseElement();
        }
        else
        {
            row.OpenElement(18, "span");
            row.AddContent(19, item.Label);
            row.CloseElement();
        }
        // For example, "Ctrl+Shift+P" yields three kbd elements: Ctrl, Shift and P. A display
        // without '+' yields a single kbd.
        foreach (var part in item.Gesture.Display.Split('+'))
        {
            row.OpenElement(20, "kbd");
            row.AddContent(21, part);
            row.CloseElement();
        }
        row.CloseElement();
        if (item.MenuActions.Count > 0)
        {
            row.OpenElement(22, "button");
            row.AddAttribute(23, "type", "button");
            row.AddAttribute(24, "class", "keyarrow");
            row.AddAttribute(25, "aria-label", "More print options");
            // Only one menu can be open at a time, because _openMenu holds a single DomId.
            row.AddAttribute(26, "aria-expanded", _openMenu == item.DomId ? "true" : "false");
            row.AddAttribute(27, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ToggleMenu(item)));
            row.AddMarkupContent(28, "▾");
            row.CloseElement();
            if (_openMenu == item.DomId)
            {
                row.OpenElement(29, "span");
                row.AddAttribute(30, "class", "keymenu");
                row.AddAttribute(31, "role", "menu");
                row.AddAttribute(32, "aria-label", "Print options");
                foreach (var option in item.MenuActions)
                {
                    var chosen = option;
                    row.OpenElement(33, "button");
                    row.AddAttribute(34, "type", "button");
                    row.AddAttribute(35, "role", "menuitem");
                    row.AddAttribute(36, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => item.Enabled() && !(item.Primary && Coach.Busy()) ? InvokeMenu(chosen) : Task.CompletedTask));
                    row.AddContent(37, option.Label);
                    row.CloseElement();
                }
                row.CloseElement();
            }
        }
        row.CloseElement();
    };

    /// <summary>
    /// Holds the DomId of the item whose option menu is open, or null when every menu is closed.
    /// </summary>
    private string? _openMenu;

    private void ToggleMenu(HtmlShortcut item)
    {
        // Clicking the arrow of the open menu closes it, and clicking another item's arrow moves
        // the menu to that item.
        _openMenu = _openMenu == item.DomId ? null : item.DomId;
    }

    private async Task InvokeMenu(HtmlShortcutMenuAction option)
    {
        // Close the menu before running the action.
        _openMenu = null;
        // If the action throws, OnInvoked is not raised, and the menu stays closed.
        await option.Action();
        await OnInvoked.InvokeAsync();
    }

    private IEnumerable<(string? Group, List<HtmlShortcut> Items)> Segments()
    {
        var list = new List<(string? Group, List<HtmlShortcut> Items)>();
        // Hidden items are dropped before grouping, so they never break a run. For example, A(g1),
        // B(hidden), C(g1) gives one g1 segment [A, C]. By contrast, A(g1), D(ungrouped), C(g1)
        // gives three segments.
        foreach (var item in Coach.Items.Where(i => i.Visible()))
        {
            // An empty or null group name both become null, so such items are treated as
            // ungrouped.
            var key = string.IsNullOrEmpty(item.Group) ? null : item.Group;
            if (key != null && list.Count > 0 && list[^1].Group == key) list[^1].Items.Add(item);
            else list.Add((key, new List<HtmlShortcut> { item }));
        }
        return list;
    }

    private async Task Invoke(HtmlShortcut item)
    {
        // A disabled item never invokes.
        if (!item.Enabled()) return;
        // Enabled() is evaluated again at click time, so an item that became disabled after the
        // last render still does nothing. OnInvoked runs only after the action's task completes.
        await item.Action();
        await OnInvoked.InvokeAsync();
    }
}
