/*
 * The strip a sale screen shows between bills: the bill just saved, its total, whether it was
 * printed and on which printer, and buttons to print it on the chosen paper, open an A4 copy, send
 * it on WhatsApp or put the strip away. The screen owns every action.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public class SavedBillBar : ComponentBase
{
    /// <summary>
    /// The en-IN culture groups digits in lakhs and crores, so a Total of 1234567.5 with "#,##0.00"
    /// shows as 12,34,567.50.
    /// </summary>
    private static readonly CultureInfo India = new("en-IN");

    [Parameter, EditorRequired] public string Number { get; set; } = "";
    [Parameter] public decimal Total { get; set; }
    [Parameter] public bool Printed { get; set; }
    [Parameter] public bool Printing { get; set; }
    [Parameter] public string? PrintedOn { get; set; }
    [Parameter] public BillPrintPreference Paper { get; set; }
    [Parameter] public string? Printer { get; set; }
    [Parameter] public EventCallback OnPrint { get; set; }
    [Parameter] public EventCallback OnA4 { get; set; }
    [Parameter] public EventCallback OnWhatsApp { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Printing is checked before Printed, so the in-progress label wins if both are true. A blank
    /// PrintedOn drops the " on …" suffix.
    /// </summary>
    private string PrintState => Printing ? "Printing… · प्रिंट हो रहा है…"
        : Printed ? "Printed" + (string.IsNullOrWhiteSpace(PrintedOn) ? "" : " on " + PrintedOn)
        : "Not printed · प्रिंट नहीं हुआ";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "saved-bill-bar");
        builder.AddAttribute(2, "role", "status");
        builder.OpenElement(3, "span");
        builder.AddContent(4, $"✓ Bill {Number} saved · ₹{Total.ToString("#,##0.00", India)} · {PrintState}");
        builder.CloseElement();
        // The label names slip or A4 from Paper and appends the printer when one is set. This
        // button alone is disabled while Printing, so another print cannot start from the bar
        // mid-print.
        Action(builder, 10, (Paper == BillPrintPreference.Thermal ? "Print slip" : "Print A4")
            + (string.IsNullOrWhiteSpace(Printer) ? "" : " · " + Printer), OnPrint, Printing);
        // Only thermal paper gets this extra button, because with A4 chosen the main print button
        // already prints A4.
        if (Paper == BillPrintPreference.Thermal) Action(builder, 20, "A4 copy", OnA4, false);
        Action(builder, 30, "WhatsApp", OnWhatsApp, false);
        Action(builder, 40, "✕", OnClose, false);
        builder.CloseElement();
    }

    /// <summary>
    /// Each button uses the five sequence numbers from sequence to sequence+4, so callers space
    /// their bases ten apart to keep them from overlapping.
    /// </summary>
    private void Action(RenderTreeBuilder builder, int sequence, string text, EventCallback callback, bool disabled)
    {
        builder.OpenElement(sequence, "button");
        builder.AddAttribute(sequence + 1, "type", "button");
        builder.AddAttribute(sequence + 2, "disabled", disabled);
        // The parent's callback is wrapped so the mouse event arguments are dropped and the
        // parent's handler runs with none.
        builder.AddAttribute(sequence + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => callback.InvokeAsync()));
        builder.AddContent(sequence + 4, text);
        builder.CloseElement();
    }
}
