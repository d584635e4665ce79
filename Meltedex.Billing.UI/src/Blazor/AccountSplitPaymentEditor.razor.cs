/*
 * Builds one editable row per ledger, seeded from any earlier parts, and turns the typed amounts
 * into payment parts. Rows are built once in OnParametersSet, and input events write raw text into
 * each Row. Assigned, Remaining and CanApply recompute from that text on every render. Apply sends
 * only the rows with a positive amount. Escape cancels and Enter applies, but only when the split
 * balances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>Split a payment across Cash, Bank, UPI, and Card ledgers.</summary>
public partial class AccountSplitPaymentEditor : ComponentBase
{
    /// <summary>
    /// Rows are built only on the first parameter set, so later parameter updates such as a new
    /// Total keep what the user typed.
    /// </summary>
    private bool _loaded;
    private readonly List<Row> _rows = new();

    [Parameter, EditorRequired] public decimal Total { get; set; }
    [Parameter, EditorRequired] public IReadOnlyList<Ledger> Ledgers { get; set; } = System.Array.Empty<Ledger>();
    [Parameter] public IReadOnlyList<AccountPaymentPartInput> InitialParts { get; set; } = System.Array.Empty<AccountPaymentPartInput>();
    [Parameter] public string TotalCaption { get; set; } = "Payment amount · भुगतान रकम";
    [Parameter] public EventCallback<List<AccountPaymentPartInput>> OnApply { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Blank, unparsable or negative text counts as 0 here, so such rows lower the total rather
    /// than failing it.
    /// </summary>
    private decimal Assigned => Round(_rows.Sum(x => Amount(x.Text)));
    /// <summary>
    /// Clamped at zero, so an over-assigned split shows 0 remaining; the markup checks for
    /// over-assignment separately.
    /// </summary>
    private decimal Remaining => Math.Max(0m, Round(Total - Assigned));
    private bool EntriesValid => _rows.All(x => ValidAmount(x.Text));
    /// <summary>
    /// A gap of 0.005 is allowed, so a Total of 100.004 is matched by entries summing to 100.00.
    /// </summary>
    private bool CanApply => EntriesValid && Math.Abs(Assigned - Total) <= 0.005m && Total > 0m;

    protected override void OnParametersSet()
    {
        if (_loaded) return;
        // Several saved parts for one ledger are merged: their amounts are summed and the first
        // part's mode is used.
        var parts = InitialParts.GroupBy(x => x.LedgerId).ToDictionary(x => x.Key, x => x.ToList());
        foreach (var ledger in Ledgers.OrderBy(LedgerOrder).ThenBy(x => x.Name))
        {
            var (mode, locked) = DefaultMode(ledger);
            // A saved mode replaces the default, even on a locked row.
            if (parts.TryGetValue(ledger.Id, out var saved) && saved.Count > 0) mode = saved[0].PaymentMode;
            _rows.Add(new Row
            {
                Ledger = ledger,
                Mode = mode,
                ModeLocked = locked,
                Text = parts.TryGetValue(ledger.Id, out var row) ? Text(row.Sum(x => x.Amount)) : ""
            });
        }
        _loaded = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && _rows.Count > 0)
            await JS.InvokeVoidAsync("dalrovioFocus", $"accountSplit{_rows[0].Ledger.Id}");
    }

    /// <summary>
    /// The sort key puts locked Cash first, then UPI, then Card, and everything else last (ordered
    /// by name). The quick-fill buttons use the first four rows.
    /// </summary>
    private static int LedgerOrder(Ledger ledger)
    {
        var (mode, locked) = DefaultMode(ledger);
        if (locked && mode == PaymentMode.Cash) return 0;
        if (locked && mode == PaymentMode.Upi) return 1;
        if (locked && mode == PaymentMode.Card) return 2;
        return 3;
    }

    private static (PaymentMode Mode, bool Locked) DefaultMode(Ledger ledger)
    {
        // A ledger counts as Cash either by its own name or by the name of its ledger group.
        if (ledger.Name == "Cash" || ledger.LedgerGroup?.Name == "Cash-in-Hand")
            return (PaymentMode.Cash, true);
        if (ledger.Name == "UPI Collection · यूपीआई") return (PaymentMode.Upi, true);
        if (ledger.Name == "Card Collection · कार्ड") return (PaymentMode.Card, true);
        // Any other ledger is treated as a bank account: it starts as NEFT and the user can change
        // the method.
        return (PaymentMode.Bank, false);
    }

    /// <summary>
    /// Bank ledger names of more than 14 characters are shown as "Bank" to keep the quick-fill
    /// buttons short.
    /// </summary>
    private static string ShortName(Row row) =>
        row.Mode == PaymentMode.Cash ? "Cash" :
        row.Mode == PaymentMode.Upi ? "UPI" :
        row.Mode == PaymentMode.Card ? "Card" : row.Ledger.Name.Length <= 14 ? row.Ledger.Name : "Bank";

    private static string ModeLabel(PaymentMode mode) => mode switch
    {
        PaymentMode.Cash => "Cash · नकद",
        PaymentMode.Upi => "UPI · यूपीआई",
        PaymentMode.Card => "Card · कार्ड",
        PaymentMode.Cheque => "Cheque · चेक",
        _ => "Bank / NEFT · बैंक"
    };

    /// <summary>
    /// An empty box counts as valid because it is simply unused.
    /// </summary>
    private static bool ValidAmount(string? text) =>
        string.IsNullOrWhiteSpace(text) ||
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value >= 0m;

    private static decimal Amount(string? text) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && value >= 0m ? value : 0m;

    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A zero amount shows as an empty box, and "0.##" drops trailing zeros, so 1500.50 becomes
    /// "1500.5".
    /// </summary>
    private static string Text(decimal value) =>
        value == 0m ? "" : value.ToString("0.##", CultureInfo.InvariantCulture);

    private static string Money(decimal value) => $"₹{value:N2}";

    /// <summary>
    /// The raw text is stored as typed, and parsing waits until totals are computed.
    /// </summary>
    private void AmountChanged(Row row, ChangeEventArgs change) => row.Text = change.Value?.ToString() ?? "";

    private static void ModeChanged(Row row, ChangeEventArgs change)
    {
        // If the select sends a value that is not a number, the current mode is kept.
        if (int.TryParse(change.Value?.ToString(), out var value)) row.Mode = (PaymentMode)value;
    }

    private void Fill(int ledgerId)
    {
        // Puts the whole Total into one row and blanks every other row.
        foreach (var row in _rows) row.Text = row.Ledger.Id == ledgerId ? Text(Total) : "";
    }

    private void Clear() { foreach (var row in _rows) row.Text = ""; }

    private async Task Apply()
    {
        // Enter reaches Apply too, so the check is repeated here.
        if (!CanApply) return;
        // Rows that are empty or zero are left out, and each amount is rounded to 2 decimals.
        var parts = _rows.Where(x => Amount(x.Text) > 0m)
            .Select(x => new AccountPaymentPartInput { LedgerId = x.Ledger.Id, PaymentMode = x.Mode, Amount = Round(Amount(x.Text)) })
            .ToList();
        await OnApply.InvokeAsync(parts);
    }

    private Task Cancel() => OnCancel.InvokeAsync();

    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") await Cancel();
        else if (e.Key == "Enter" && CanApply) await Apply();
    }

    /// <summary>
    /// Keeps text rather than a decimal, so partial input such as "12." stays in the box as typed.
    /// </summary>
    private sealed class Row
    {
        public required Ledger Ledger { get; init; }
        public PaymentMode Mode { get; set; }
        public bool ModeLocked { get; init; }
        public string Text { get; set; } = "";
    }
}
