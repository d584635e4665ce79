/*
 * Keeps the cash, UPI and card boxes as raw text and derives every figure from them on each
 * render, so the totals always match what is typed. Amounts parse with the invariant culture. Text
 * that cannot be parsed, or is negative, counts as zero in the totals, while ValidAmount flags it
 * for the message. The boxes are seeded once from InitialParts, then changed by typing, the
 * full-payment buttons and Clear. Apply sends one part per mode with a positive amount, and only
 * when CanApply holds; Enter and Escape in the dialog lead to Apply and Cancel.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

public partial class SplitPaymentEditor : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Parameter][EditorRequired] public decimal Total { get; set; }
    [Parameter] public IReadOnlyList<PaymentPartInput> InitialParts { get; set; } = Array.Empty<PaymentPartInput>();
    [Parameter] public bool AllowBalance { get; set; } = true;
    [Parameter] public string BalanceCaption { get; set; } = "Balance due · बाकी";
    [Parameter] public EventCallback<List<PaymentPartInput>> OnApply { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    private string _cash = "";
    private string _upi = "";
    private string _card = "";
    private bool _loaded;

    private decimal Cash => Amount(_cash);
    private decimal Upi => Amount(_upi);
    private decimal Card => Amount(_card);
    private decimal Paid => Round(Cash + Upi + Card);
    /// <summary>
    /// Balance is clamped at zero; e.g. Total 500, cash 200 and UPI 150 give Paid 350 and Balance
    /// 150.
    /// </summary>
    private decimal Balance => Math.Max(0, Round(Total - Paid));
    private bool EntriesValid => ValidAmount(_cash) && ValidAmount(_upi) && ValidAmount(_card);
    /// <summary>
    /// The .005m slack lets Paid exceed Total by less than half a paisa before the split counts as
    /// an overpayment.
    /// </summary>
    private bool Valid => EntriesValid && Paid <= Total + .005m;
    /// <summary>
    /// With AllowBalance false, the remaining balance must also be under half a paisa before the
    /// split can be applied.
    /// </summary>
    private bool CanApply => Valid && (AllowBalance || Balance <= .005m);

    protected override void OnParametersSet()
    {
        // Seeding runs once, so a later parent re-render does not overwrite what the cashier has
        // typed.
        if (_loaded) return;
        // Parts of the same mode are summed into one box, and a zero sum shows as an empty box.
        _cash = Text(InitialParts.Where(p => p.PaymentMode == PaymentMode.Cash).Sum(p => p.Amount));
        _upi = Text(InitialParts.Where(p => p.PaymentMode == PaymentMode.Upi).Sum(p => p.Amount));
        _card = Text(InitialParts.Where(p => p.PaymentMode == PaymentMode.Card).Sum(p => p.Amount));
        _loaded = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs after the first render, when the splitCash input is already in the page.
        if (firstRender) await JS.InvokeVoidAsync("dalrovioFocus", "splitCash");
    }

    private static bool ValidAmount(string text)
        => string.IsNullOrWhiteSpace(text)
           || (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value >= 0);
    private static decimal Amount(string text)
        => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value >= 0 ? value : 0;
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    private static string Text(decimal value) => value == 0 ? "" : value.ToString("0.##", CultureInfo.InvariantCulture);
    private static string Money(decimal value) => $"₹{value:N2}";

    private void CashChanged(ChangeEventArgs e) => _cash = e.Value?.ToString() ?? "";
    private void UpiChanged(ChangeEventArgs e) => _upi = e.Value?.ToString() ?? "";
    private void CardChanged(ChangeEventArgs e) => _card = e.Value?.ToString() ?? "";
    private void Fill(PaymentMode mode)
    {
        // Puts the whole total in the chosen mode and blanks the other two.
        _cash = mode == PaymentMode.Cash ? Text(Total) : "";
        _upi = mode == PaymentMode.Upi ? Text(Total) : "";
        _card = mode == PaymentMode.Card ? Text(Total) : "";
    }
    private void Clear() => _cash = _upi = _card = "";

    private async Task Apply()
    {
        // Repeats the CanApply check, so a call while the split is invalid sends nothing.
        if (!CanApply) return;
        var parts = new List<PaymentPartInput>();
        if (Cash > 0) parts.Add(new() { PaymentMode = PaymentMode.Cash, Amount = Cash });
        if (Upi > 0) parts.Add(new() { PaymentMode = PaymentMode.Upi, Amount = Upi });
        if (Card > 0) parts.Add(new() { PaymentMode = PaymentMode.Card, Amount = Card });
        await OnApply.InvokeAsync(parts);
    }

    private Task Cancel() => OnCancel.InvokeAsync();
    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") await Cancel();
        else if (e.Key == "Enter" && CanApply) await Apply();
    }
}
