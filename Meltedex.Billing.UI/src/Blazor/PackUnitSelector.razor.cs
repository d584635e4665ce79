/*
 * Renders a pair of toggle buttons, one for the loose unit and one for the pack unit, with a line
 * showing how many loose units make a pack. The component never changes LooseMode itself. A click
 * on the unselected button raises LooseModeChanged with the new value, and the highlight moves
 * only after the parent passes that value back in.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>Which unit a line's quantity and rate are expressed in, for one product.</summary>
public class PackUnitSelector : ComponentBase
{
    /// <summary>The pack unit's symbol, for example "Carton".</summary>
    [Parameter, EditorRequired] public string PackUnit { get; set; } = "Pack";

    /// <summary>The loose unit's symbol, for example "Pkt".</summary>
    [Parameter, EditorRequired] public string LooseUnit { get; set; } = "Unit";

    /// <summary>True when lines sell in loose units.</summary>
    [Parameter] public bool LooseMode { get; set; }

    /// <summary>Raised when the other unit is picked.</summary>
    [Parameter] public EventCallback<bool> LooseModeChanged { get; set; }

    /// <summary>Whether the selector is shown at all.</summary>
    [Parameter] public bool Enabled { get; set; }

    /// <summary>How many loose units fit in one pack, shown next to the chips.</summary>
    [Parameter] public decimal UnitsPerPack { get; set; } = 1m;

    /// <summary>
    /// When Enabled is false nothing at all is emitted, so the parent gets no wrapper element
    /// either.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Enabled) { return; }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pack-unit-control");
        builder.AddAttribute(2, "title", "Quantity and rate are per the selected unit");
        // Clicks inside the control stop here, so picking a unit does not also trigger onclick
        // handlers on the elements around it.
        builder.AddEventStopPropagationAttribute(3, "onclick", true);

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "pack-relation");
        builder.AddContent(6, "Pack: ");
        builder.OpenElement(7, "b");
        // "0.##" drops trailing zeros and keeps at most two decimals: 12m shows "12", 2.5m shows
        // "2.5" and 1.333m shows "1.33".
        builder.AddContent(8, UnitsPerPack.ToString("0.##"));
        builder.AddContent(9, " ");
        builder.AddContent(10, LooseUnit);
        builder.CloseElement();
        builder.AddContent(11, " / ");
        builder.AddContent(12, PackUnit);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n    ");

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "pack-unit-buttons");
        builder.AddAttribute(16, "role", "group");
        builder.AddAttribute(17, "aria-label", "Choose quantity and rate unit");
        // The loose button comes first, and the two calls get distinct outer sequences, 18 and 20,
        // so their regions stay apart.
        UnitButton(builder, 18, loose: true);
        builder.AddMarkupContent(19, "\r\n      ");
        UnitButton(builder, 20, loose: false);
        builder.CloseElement();

        builder.AddMarkupContent(21, "\r\n    ");
        builder.AddMarkupContent(22, "<span class=\"pack-unit-key\" aria-label=\"Keyboard shortcut F8\">F8</span>");
        builder.CloseElement();
    }

    /// <summary>
    /// Each call opens its own region, so the inner sequence numbers 0 to 6 can repeat for both
    /// buttons without confusing the diff.
    /// </summary>
    private void UnitButton(RenderTreeBuilder builder, int sequence, bool loose)
    {
        // A button is on when its mode equals the current one, so with LooseMode false the pack
        // button gets class "on" and aria-pressed true.
        bool on = loose == LooseMode;
        string unit = loose ? LooseUnit : PackUnit;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", on ? "on" : "");
        builder.AddAttribute(3, "aria-pressed", on ? "true" : "false");
        builder.AddAttribute(4, "title", (loose ? "Sell in loose " : "Sell in full ") + unit);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Choose(loose)));
        builder.AddContent(6, unit);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private Task Choose(bool loose)
    {
        // Clicking the button that is already on raises nothing, so the parent only hears about
        // real changes.
        if (loose == LooseMode) { return Task.CompletedTask; }
        return LooseModeChanged.InvokeAsync(loose);
    }
}
