/*
 * Loads purchase bills for a date range and search text, then shows them in a table with totals,
 * outstanding balances and status badges. The selected row drives the host actions. Reload is the
 * single path that refills the rows, the count, file counts, replacement numbers, outstanding
 * balances and order numbers. Date edits, debounced search, F5, host reload requests and a saved
 * payment all go through it. The selection is an index (_cur) into the sorted rows, so each action
 * checks it against the row count again. The Pay panel keeps its own fields, saves a payment
 * voucher and then reloads so the balances refresh.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// Purchases → Purchase List. Bills in a date range, searchable by bill no., supplier or challan,
/// with totals, outstanding and status, and actions to view, correct, return, print, attach files,
/// pay the supplier or cancel.
/// </summary>
public partial class PurchaseList : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AppSession Session { get; set; } = null!;
    [Inject] private PurchaseOrderService PurchaseOrders { get; set; } = null!;
    [Inject] private VoucherService Vouchers { get; set; } = null!;
    [Inject] private SettlementService Settle { get; set; } = null!;
    [Inject] private DocumentService Documents { get; set; } = null!;
    [Inject] private Meltedex.Billing.Services.InvoiceService Invoices { get; set; } = null!;
    /// <summary>
    /// Must be set before OnInitialized, which subscribes to its reload event and reads
    /// InitialRecordId; Dispose removes the subscription.
    /// </summary>
    [Parameter] public BlazorHostBridge Host { get; set; } = null!;

    /// <summary>
    /// The displayed, sorted list; _cur indexes into this list, not into _natural.
    /// </summary>
    private List<PurchaseInvoice> _rows = [];
    private readonly TableSort _sort = new();
    /// <summary>
    /// The rows in the order the search returned them; ReSort reorders this into _rows, so changing
    /// the sort header never runs another query.
    /// </summary>
    private List<PurchaseInvoice> _natural = [];
    private string _query = "";
    private string _statusMsg = "";
    // Placed documents per loaded bill, so the row shows a file count.
    private Dictionary<int, int> _documentCounts = [];

    // Number of the bill that replaced a corrected one, per bill shown, for the status badge.
    private Dictionary<int, string> _replacementNumbers = [];

    // ── Pay Supplier ────────────────────────────────────────────────────────────
    // Outstanding per shown bill, and the inline Pay panel that settles the selected one.
    private Dictionary<int, decimal> _outstanding = [];
    /// <summary>
    /// While true, OnKey ignores every key except Escape, so table shortcuts cannot fire under the
    /// panel.
    /// </summary>
    private bool _showPay;
    /// <summary>
    /// Blocks a second DoPay while one save is in progress.
    /// </summary>
    private bool _paying;
    /// <summary>
    /// Kept as raw text exactly as typed; it is parsed only in DoPay.
    /// </summary>
    private string _payAmount = "";
    private string _payError = "";
    private DateTime _payDate = DateTime.Today;
    private PaymentMode _payMode = PaymentMode.Cash;
    private PurchaseInvoice? _payBill;
    private List<Ledger> _payAccounts = [];
    /// <summary>
    /// Zero means no account chosen, and DoPay refuses to save in that case.
    /// </summary>
    private int _payAccountId;

    private Microsoft.AspNetCore.Components.ElementReference _root;
    /// <summary>
    /// _total counts every matching bill in the period, so it can exceed _rows.Count; _cur is an
    /// index into _rows or -1 when nothing is selected.
    /// </summary>
    private int _total, _cur, _cancelledCount;
    private decimal _cancelledValue;
    private bool _capped;
    /// <summary>
    /// True while a filter input has focus, so arrow keys, Enter and Home/End belong to the input
    /// rather than the table.
    /// </summary>
    private bool _typing;
    private DateTime _from, _to;
    /// <summary>
    /// Replaced on each keystroke; cancelling it drops the previous search that was still waiting.
    /// </summary>
    private CancellationTokenSource? _searchDelay;
    /// <summary>
    /// Maximum rows fetched per load; with 2,500 matching bills, 2,000 load and the capped warning
    /// appears.
    /// </summary>
    private const int Cap = 2000;
    private Dictionary<int, string> _orderNumbers = [];

    /// Sortable columns: the column key → value. Totals and balances sort as numbers, bills by id,
    /// and status by the same progression the Due badge reads.
    private Dictionary<string, Func<PurchaseInvoice, IComparable>> SortKeys => new()
    {
        ["Date"] = r => r.InvoiceDate,
        ["No"] = r => r.InvoiceNumber,
        ["SupBill"] = r => r.SupplierInvoiceNumber ?? "",
        ["Challan"] = r => r.DeliveryChallanNumber ?? "",
        ["Party"] = r => r.Party?.Name ?? "",
        ["Total"] = r => r.GrandTotal,
        ["Due"] = r => r.Status == InvoiceStatus.Cancelled ? 0m : _outstanding.GetValueOrDefault(r.Id),
        ["Status"] = r => StatusOf(r).Item1,
    };

    /// <summary>
    /// The key table is rebuilt on every call, so the Due and Status keys read the current
    /// _outstanding and _replacementNumbers.
    /// </summary>
    private void ReSort() => _rows = _sort.Apply(_natural, SortKeys);

    private void SortNow(string key)
    {
        _sort.By(key);
        ReSort();
        // The old index would now point at a different bill, so the selection moves back to the
        // top, or to -1 when the list is empty.
        _cur = _rows.Count > 0 ? 0 : -1;
    }

    // The challan is the supplier's delivery note the stock arrived on, and the bill is often
    // dated later — the tooltip shows the challan's own date when it is known.
    private static string? ChallanTitle(PurchaseInvoice invoice)
    {
        // Returns null when there is no challan, and Blazor then leaves the title attribute out.
        if (!string.IsNullOrWhiteSpace(invoice.DeliveryChallanNumber))
        {
            if (invoice.DeliveryChallanDate is { } d)
                return $"Delivery challan {invoice.DeliveryChallanNumber} dated {d:dd-MM-yyyy}";
            return "Delivery challan " + invoice.DeliveryChallanNumber;
        }
        return null;
    }

    // ── Totals ──────────────────────────────────────────────────────────────────
    // A cancelled purchase must not add to the totals. Kept as a separate figure rather than
    // silently excluded.
    private decimal LiveTotal => _rows.Where(r => r.Status != InvoiceStatus.Cancelled).Sum(r => r.GrandTotal);
    /// <summary>
    /// Adds CGST, SGST, IGST and cess of the non-cancelled rows; like LiveTotal it covers only the
    /// loaded rows, not the full capped period.
    /// </summary>
    private decimal LiveGst   => _rows.Where(r => r.Status != InvoiceStatus.Cancelled)
                                      .Sum(r => r.TotalCgst + r.TotalSgst + r.TotalIgst + r.TotalCess);

    // ── Lifecycle ───────────────────────────────────────────────────────────────

    protected override void OnInitialized()
    {
        // Uses the session's financial year when there is one; otherwise the range is the last
        // three months up to today.
        _from = Session.CurrentFinancialYear?.StartDate ?? DateTime.Today.AddMonths(-3);
        _to   = Session.CurrentFinancialYear?.EndDate ?? DateTime.Today;
        // A period handed over by another screen is taken once; otherwise the financial year stands.
        if (ReportPeriodHandoff.Take("purchaselist") is { } period) { _from = period.Item1; _to = period.Item2; }
        // The handler moves onto the renderer's context before reloading; Dispose detaches it
        // again.
        Host.ReloadRequested += OnHostReload;
        Reload();
        // Must run after Reload, because the requested id is searched for in the rows just loaded.
        FocusRequestedRecord();
    }

    /// Position on the record the host asked to open — Voucher Cancel hands its voucher over here
    /// so the operator lands on the bill to correct. No record, no effect.
    private void FocusRequestedRecord()
    {
        // If the bill is not among the loaded rows, because it is outside the dates or beyond the
        // cap, the selection stays as it is.
        if (Host?.InitialRecordId is not { } wanted) return;
        int index = _rows.FindIndex(r => r.Id == wanted);
        if (index >= 0) _cur = index;
    }

    public void Dispose()
    {
        Host.ReloadRequested -= OnHostReload;
        _searchDelay?.Cancel();
        _searchDelay?.Dispose();
    }

    private void OnHostReload()
    {
        // The reload event does not come from a UI event, so the work is marshalled with
        // InvokeAsync and a render is requested explicitly.
        InvokeAsync(() =>
        {
            Reload();
            StateHasChanged();
        });
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focuses the root element on the first render so keyboard shortcuts work without a click
        // first.
        if (first) await _root.FocusAsync();
    }

    // ── Data ────────────────────────────────────────────────────────────────────

    private void Reload()
    {
        // An inverted range is a screen state, not a failure — the query would return nothing
        // with no explanation.
        if (_from > _to)
        {
            _rows = [];
            _total = 0;
            _capped = false;
            _natural = [];
            _documentCounts = [];
            _replacementNumbers = [];
            _statusMsg = "Check the date range · तारीख़ जाँचें";
            return;
        }
        try
        {
            // A blank query becomes null for both the search and the count, so the two always
            // apply the same filter.
            string? q = string.IsNullOrWhiteSpace(_query) ? null : _query.Trim();
            _rows = Invoices.SearchPurchases(_from, _to, q, Cap);
            _total = Invoices.CountPurchases(_from, _to, q);
            // For example, 2,340 matches with 2,000 loaded gives capped; 1,500 matches loads
            // 1,500, which is below Cap, so it is not capped.
            _capped = _rows.Count >= Cap && _total > _rows.Count;
            _documentCounts = Documents.PurchaseCounts(_rows.Select(r => r.Id));
            // Only bills that were replaced contribute ids; the result maps each replacing bill's
            // id to its number for StatusOf.
            _replacementNumbers = Invoices.PurchaseNumbersOf(
                _rows.Where(r => r.ReplacedByPurchaseInvoiceId.HasValue)
                     .Select(r => r.ReplacedByPurchaseInvoiceId!.Value));
            // The cancelled count and value are shown apart from the live totals. The outstanding
            // map below is built from every outstanding purchase entry, not just this period's. It
            // drops entries with invoice id 0 and sums several entries of one bill, so 300 and 200
            // become 500.
            _cancelledCount = _rows.Count(r => r.Status == InvoiceStatus.Cancelled);
            _cancelledValue = _rows.Where(r => r.Status == InvoiceStatus.Cancelled).Sum(r => r.GrandTotal);
            // One pass for the page's outstanding column, summed per bill.
            _outstanding = Settle.OutstandingPurchases().Where(o => o.InvoiceId > 0)
                .GroupBy(o => o.InvoiceId).ToDictionary(g => g.Key, g => g.Sum(o => o.Balance));
            _orderNumbers = PurchaseOrders.OrderNumbersOfBills(_rows.Select(r => r.Id));
            // _natural must be set before ReSort so the sort applies to the fresh rows.
            _natural = _rows;
            ReSort();   // a header the operator chose survives the reload
            // Clamps the selection: a selection at 50 after a reload that returns 10 rows moves to
            // 9, and an empty result sets it to 0.
            if (_cur >= _rows.Count) _cur = Math.Max(0, _rows.Count - 1);
        }
        catch (Exception ex) { _statusMsg = UiErrorReporter.Report(ex, "Load failed"); }
    }

    /// <summary>
    /// Unparseable input is ignored and the previous date stays; an inverted range is left for
    /// Reload to report.
    /// </summary>
    private void SetFrom(string? s) { if (TryDate(s, out var d)) { _from = d; Reload(); } }
    private void SetTo(string? s) { if (TryDate(s, out var d)) { _to = d; Reload(); } }

    /// <summary>
    /// Invariant culture matches the yyyy-MM-dd text the date boxes receive.
    /// </summary>
    private static bool TryDate(string? s, out DateTime d)
        => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                             System.Globalization.DateTimeStyles.None, out d);

    /// <summary>
    /// Debounces the search: each keystroke cancels the earlier wait, so typing "abc" quickly gives
    /// one reload, with "abc", 200 ms after the last key.
    /// </summary>
    private async Task SearchChanged(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? string.Empty;
        _searchDelay?.Cancel();
        var delay = _searchDelay = new CancellationTokenSource();
        try { await Task.Delay(200, delay.Token); } catch (OperationCanceledException) { return; }
        // Covers a cancel that arrives just as the delay finishes without throwing.
        if (!delay.IsCancellationRequested) Reload();
    }

    // ── Actions ─────────────────────────────────────────────────────────────────

    private PurchaseInvoice? SelectedBill => _cur >= 0 && _cur < _rows.Count ? _rows[_cur] : null;
    private bool HasBill => SelectedBill is not null;

    /// Return is offered only on a posted bill, and only to those allowed to add.
    private bool CanReturnSelected =>
        Session.Can("PurchaseInvoice", PermissionAction.Create) &&
        SelectedBill?.Status == InvoiceStatus.Active;

    private void ViewRow(int i)
    {
        _cur = i;
        Do("view");
    }

    /// <summary>
    /// The edit and delete permission checks come before the selection check. Return checks its own
    /// permission again inside, because Ctrl+R reaches here even when the button is disabled.
    /// </summary>
    private void Do(string action)
    {
        if (action == "correct" && !Session.Can("PurchaseInvoice", PermissionAction.Edit)) { _statusMsg = "No permission to correct purchases"; return; }
        if (action == "cancel" && !Session.Can("PurchaseInvoice", PermissionAction.Delete)) { _statusMsg = "No permission to cancel purchases"; return; }
        if (_cur < 0 || _cur >= _rows.Count)
        {
            _statusMsg = "Select a bill first";
            return;
        }
        var b = _rows[_cur];
        switch (action)
        {
            case "view":
                _statusMsg = $"Opening {b.InvoiceNumber}";
                // The host does the opening; this screen only posts the status text.
                Host.RequestView(b.Id);
                break;
            case "correct":
                Host.RequestCorrect(b.Id);
                break;
            case "return":
                if (!Session.Can("PurchaseInvoice", PermissionAction.Create)) { _statusMsg = "No permission to create a return"; return; }
                if (b.Status != InvoiceStatus.Active) { _statusMsg = "Only a posted bill can be returned"; return; }
                Host.RequestPurchaseReturn(b.Id);
                break;
            case "print":
                _statusMsg = $"Printing {b.InvoiceNumber}";
                Host.RequestPrintA4(b.Id);
                break;
            case "documents":
                Host.RequestPurchaseDocuments(b.Id);
                break;
            case "cancel":
                Host.RequestCancel(b.Id);
                break;
        }
    }

    // Excel export — every row in the From–To period that matches the search.
    private void ExportExcel()
    {
        if (_from > _to) { _statusMsg = "Check the date range · तारीख़ जाँचें"; return; }
        // Sends the period and the trimmed search, normalised the same way as in Reload; the host
        // reports whether a file was saved.
        bool saved = Host.TryExport(new SalesExportRequest(_from, _to, string.IsNullOrWhiteSpace(_query) ? null : _query.Trim(),
                                                           "all", null, null, null, null, null));
        _statusMsg = saved ? "Excel saved · एक्सेल सेव हो गई" : "Excel not saved · एक्सेल सेव नहीं हुई";
    }

    // ── Pay Supplier ────────────────────────────────────────────────────────────
    // One page for the commonest settlement: a Money Out by cash, cheque, NEFT or UPI against one
    // purchase bill, written to the books as an ordinary supplier voucher. A part-paid amount is
    // the common reason for it, so the amount is edited freely.

    private bool CanPaySelected => _cur >= 0 && _cur < _rows.Count
        && _rows[_cur].Status != InvoiceStatus.Cancelled
        && _outstanding.GetValueOrDefault(_rows[_cur].Id) > 0.005m
        && Session.Can("Vouchers", PermissionAction.Create);

    private void OpenPay()
    {
        // Checked again here, since OpenPay can be reached without the button's disabled state
        // applying.
        if (!CanPaySelected) { _statusMsg = "Select a bill with an outstanding balance to pay."; return; }
        _payBill = _rows[_cur];
        // Pre-fills the full outstanding amount, so 1234.50 becomes "1234.5" and 1000.00 becomes
        // "1000".
        _payAmount = _outstanding.GetValueOrDefault(_payBill.Id).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        _payDate = DateTime.Today;
        _payError = "";
        // Reset before SelectPayMode so Cash picks its first account rather than a choice left
        // over from an earlier bill.
        _payAccountId = 0;
        SelectPayMode(PaymentMode.Cash);   // loads the account list and defaults the choice
        _showPay = true;
    }

    /// One place sets the mode and its account list, so the offered accounts and the stored
    /// payment mode can never drift apart.
    private void SelectPayMode(PaymentMode mode)
    {
        _payMode = mode;
        _payAccounts = Vouchers.PaymentAccounts(mode);
        // Bank modes hand the account choice to BankAccountFor. Other modes keep the current
        // account if it is still listed, otherwise take the first one, or 0 when the list is
        // empty.
        if (VoucherService.IsBankMode(mode))
            _payAccountId = VoucherService.BankAccountFor(_payAccounts, _payAccountId);
        else if (_payAccountId == 0 || _payAccounts.All(a => a.Id != _payAccountId))
            _payAccountId = _payAccounts.FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>
    /// _payBill is kept; the next OpenPay replaces it.
    /// </summary>
    private void CancelPay() { _showPay = false; _payError = ""; }

    private void OnPayAmountInput(ChangeEventArgs e) => _payAmount = e.Value?.ToString() ?? "";

    private void DoPay()
    {
        if (_paying || _payBill is null) return;

        // Tries plain invariant digits first, then the machine's culture for locally typed amounts,
        // then the invariant format with grouping, so "1,234.50" reads as 1234.50.
        if (!decimal.TryParse(_payAmount, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                System.Globalization.CultureInfo.InvariantCulture, out var amount)
            && !decimal.TryParse(_payAmount, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out amount)
            && !decimal.TryParse(_payAmount, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out amount))
        { _payError = "Enter a valid amount · सही रकम भरें।"; return; }
        if (amount <= 0) { _payError = "Amount must be more than zero · रकम शून्य से अधिक रखें।"; return; }

        // A bill with no party, or a party without a ledger, gives 0 here and is refused.
        int supplierId = _payBill.Party?.LedgerId ?? 0;
        if (supplierId == 0)
        { _payError = "This supplier has no ledger to pay · इस सप्लायर का खाता नहीं है।"; return; }
        if (_payAccountId == 0)
        { _payError = "Choose the cash or bank account the money left · कौन से खाते से गया, चुनें।"; return; }

        // Set before the save; the finally clause clears it on every path, including the early
        // return after a failed result.
        _paying = true;
        try
        {
            var voucher = new Meltedex.Billing.Domain.PaymentVoucher
            {
                VoucherDate = _payDate,
                AgainstLedgerId = supplierId,
                Amount = amount,
                PaymentMode = _payMode,
                BankCashLedgerId = _payAccountId,
                Narration = "Payment for " + _payBill.InvoiceNumber,
            };
            // Passing the bill id links the voucher to this bill; the result carries Success,
            // Error and the saved voucher.
            var result = Vouchers.CreatePayment(voucher, againstInvoiceId: _payBill.Id);
            if (!result.Success)
            {
                _payError = result.Error ?? "Could not save the payment.";
                return;
            }
            // N0 rounds the amount in the message only; the voucher keeps the exact amount.
            _statusMsg = $"✓ {result.Value!.VoucherNumber} · ₹{amount:N0} paid to {_payBill.Party?.Name}";
            _showPay = false;
            Reload();   // the outstanding column must show the new payment, not the old figure
        }
        catch (Exception ex) { _payError = UiErrorReporter.Report(ex, "Could not save the payment"); }
        finally { _paying = false; }
    }

    /// <summary>
    /// Modes not listed fall back to the enum name.
    /// </summary>
    private static string ModeLabel(PaymentMode m) => m switch
    {
        PaymentMode.Cash => "Cash · नकद",
        PaymentMode.Upi => "UPI",
        PaymentMode.Card => "Card · कार्ड",
        PaymentMode.Cheque => "Cheque · चेक",
        PaymentMode.Bank => "NEFT",
        _ => m.ToString(),
    };

    // Light/dark is switched by the page script.
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Pay Supplier owns the keyboard until it closes: Escape backs out of the panel, and the
        // esc-closes-screen behaviour would otherwise trigger underneath it.
        if (_showPay)
        {
            if (e.Key == "Escape") CancelPay();
            return;
        }

        // Ctrl shortcuts, F2 and F5 are handled before the typing check, so they work even while a
        // filter input has focus.
        if (e.CtrlKey && (e.Key == "f" || e.Key == "F")) { await JS.InvokeVoidAsync("dalrovioFocus", "findBox"); return; }
        // Requiring Shift to be up lets Ctrl+Shift+R pass through untouched.
        if (e.CtrlKey && !e.ShiftKey && (e.Key == "r" || e.Key == "R")) { Do("return"); return; }
        if (e.CtrlKey        && (e.Key == "p" || e.Key == "P"))         { Do("print");  return; }
        if (e.CtrlKey        && (e.Key == "e" || e.Key == "E"))         { ExportExcel(); return; }
        if (e.Key == "F2") { await JS.InvokeVoidAsync("dalrovioFocus", "purchaseFrom"); return; }
        if (e.Key == "F5") { Reload(); return; }

        if (_typing)
        {
            // While typing, Escape only clears a non-empty search; other keys are left to the
            // input.
            if (e.Key == "Escape" && !string.IsNullOrEmpty(_query))
            { _query = ""; Reload(); _statusMsg = "Search cleared"; }
            return;
        }

        switch (e.Key)
        {
            // PageDown and PageUp move one row, just like the arrow keys.
            case "ArrowDown": case "PageDown": _cur = Math.Min(_rows.Count - 1, _cur + 1); break;
            case "ArrowUp": case "PageUp": _cur = Math.Max(0, _cur - 1); break;
            case "Home": _cur = 0; break;
            case "End": _cur = _rows.Count - 1; break;
            case "Enter": Do("view"); break;
            // The first Escape clears the search; only when the search is already empty does it
            // post the back-to-menu message.
            case "Escape":
                if (!string.IsNullOrEmpty(_query)) { _query = ""; Reload(); _statusMsg = "Search cleared"; }
                else _statusMsg = "Back to menu";
                break;
        }
    }

    // ── Render helpers ──────────────────────────────────────────────────────────

    /// Corrected (with the number of the bill that replaced it), cancelled, then paid, credit or
    /// part-paid from the bill's outstanding.
    private (string Text, string CssClass) StatusOf(PurchaseInvoice r)
    {
        // Order matters: a corrected bill shows as corrected even if cancelled, and a cancelled
        // bill never reads its balance; "?" appears when the replacing number was not loaded.
        if (r.ReplacedByPurchaseInvoiceId is int replacement)
            return (UiLocalizer.Bilingual("BillStatus_Corrected", null) + " → " + _replacementNumbers.GetValueOrDefault(replacement, "?"), "b-ed");
        if (r.Status == InvoiceStatus.Cancelled)
            return (UiLocalizer.Bilingual("BillStatus_Cancelled", null), "b-cx");
        decimal due = _outstanding.GetValueOrDefault(r.Id);
        // With a GrandTotal of 1000, a due of 0 shows Paid, 400 shows Part-paid, and 1000 or more
        // shows Credit.
        if (due <= 0m) return (UiLocalizer.Bilingual("BillStatus_Paid", null), "b-ok");
        return due >= r.GrandTotal ? (UiLocalizer.Bilingual("BillStatus_Credit", null), "b-cr")
                                   : (UiLocalizer.Bilingual("BillStatus_PartPaid", null), "b-due");
    }

    /// <summary>
    /// Uses fixed sequence numbers 0 to 2, since this fragment always builds the same element
    /// structure.
    /// </summary>
    private RenderFragment StatusBadge(PurchaseInvoice r) => builder =>
    {
        var (text, cls) = StatusOf(r);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "badge " + cls);
        builder.AddContent(2, text);
        builder.CloseElement();
    };

    /// <summary>
    /// Indian grouping, so 1234567 shows as "₹12,34,567" with no paise.
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
}
