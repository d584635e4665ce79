/*
 * The save row under a bill: the Save button (its id is the one the guided tour points at), an
 * optional "print once" button, and a small panel for the bill-printing choice: print after every
 * bill or not, A4 or thermal paper (A4 only for returns) and the printer. The component keeps only
 * whether that panel is open; every change goes back to the screen through OnChoice and
 * OnPrinter, and the screen hands the stored choice back in Choice.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MouseEventArgs = Microsoft.AspNetCore.Components.Web.MouseEventArgs;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public class BillFinish : ComponentBase
{
    /// <summary>The screen's host bridge, passed on by the sale screens; the row itself sends nothing through it.</summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }
    [Parameter, EditorRequired] public string SaveId { get; set; } = "billSave";
    [Parameter] public bool Busy { get; set; }
    [Parameter, EditorRequired] public BillPrintChoice Choice { get; set; } = new(false, BillPrintPreference.A4, null);
    /// <summary>Replaces "Save", for example with "Save correction".</summary>
    [Parameter] public string? SaveLabel { get; set; }
    [Parameter] public bool A4Only { get; set; }
    /// <summary>Opens the choice panel below the row instead of above it.</summary>
    [Parameter] public bool OpenDown { get; set; }
    [Parameter] public string? EveryLabel { get; set; }
    /// <summary>The verb for printing, "print" unless the screen says otherwise.</summary>
    [Parameter] public string? PrintWord { get; set; }
    [Parameter] public EventCallback OnSave { get; set; }
    [Parameter] public EventCallback OnPrintOnce { get; set; }
    [Parameter] public EventCallback<(bool, BillPrintPreference)> OnChoice { get; set; }
    [Parameter] public EventCallback<string> OnPrinter { get; set; }

    private bool _open;

    private string Verb => PrintWord ?? "print";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bill-finish");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "id", SaveId);
        builder.AddAttribute(5, "class", "primary");
        builder.AddAttribute(6, "disabled", Busy);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSave.InvokeAsync()));
        builder.AddContent(8, Busy ? "Saving… · सेव हो रहा है…"
            : (SaveLabel ?? "Save · सेव") + (Choice.PrintEvery ? " & " + Verb : ""));
        builder.CloseElement();

        if (OnPrintOnce.HasDelegate)
        {
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "disabled", Busy);
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPrintOnce.InvokeAsync()));
            builder.AddContent(13, "Save & " + Verb + " once");
            builder.CloseElement();
        }

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "print-toggle");
        builder.AddAttribute(17, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(18, "title", "Printing choice · प्रिंट की पसंद");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = !_open));
        builder.AddContent(20, Choice.Paper == BillPrintPreference.Thermal ? "🧾 Thermal" : "📄 A4");
        builder.CloseElement();

        if (_open) BuildChoicePanel(builder);
        builder.CloseElement();
    }

    private void BuildChoicePanel(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "print-menu " + (OpenDown ? "down" : "up"));

        builder.OpenElement(32, "label");
        builder.OpenElement(33, "input");
        builder.AddAttribute(34, "type", "checkbox");
        builder.AddAttribute(35, "checked", Choice.PrintEvery);
        builder.AddAttribute(36, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            () => OnChoice.InvokeAsync((!Choice.PrintEvery, Choice.Paper))));
        builder.CloseElement();
        builder.AddContent(37, " " + (EveryLabel ?? "Print after every bill · हर बिल के बाद प्रिंट"));
        builder.CloseElement();

        if (!A4Only)
        {
            foreach (var paper in new[] { BillPrintPreference.A4, BillPrintPreference.Thermal })
            {
                builder.OpenElement(38, "label");
                builder.SetKey(paper);
                builder.OpenElement(39, "input");
                builder.AddAttribute(40, "type", "radio");
                builder.AddAttribute(41, "name", SaveId + "-paper");
                builder.AddAttribute(42, "checked", Choice.Paper == paper);
                builder.AddAttribute(43, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    () => OnChoice.InvokeAsync((Choice.PrintEvery, paper))));
                builder.CloseElement();
                builder.AddContent(44, paper == BillPrintPreference.A4 ? " A4 page" : " Thermal slip");
                builder.CloseElement();
            }
        }

        if (OnPrinter.HasDelegate)
        {
            builder.OpenElement(45, "select");
            builder.AddAttribute(46, "aria-label", "Printer · प्रिंटर");
            builder.AddAttribute(47, "value", Choice.Printer ?? "");
            builder.AddAttribute(48, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                e.Value?.ToString() is { Length: > 0 } printer ? OnPrinter.InvokeAsync(printer) : Task.CompletedTask));
            builder.OpenElement(49, "option");
            builder.AddAttribute(50, "value", "");
            builder.AddContent(51, "Choose at the first print");
            builder.CloseElement();
            foreach (var printer in DesktopPrinterChoice.Installed())
            {
                builder.OpenElement(52, "option");
                builder.SetKey(printer);
                builder.AddAttribute(53, "value", printer);
                builder.AddContent(54, printer);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
