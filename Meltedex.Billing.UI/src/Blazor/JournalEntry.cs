/*
 * Renders a journal voucher editor as a hand-built render tree and keeps all entry state in
 * private fields of one component. Every edit handler updates a row or the header field and then
 * calls SyncDirty, which reports unsaved changes to the host. Totals, the balance check and the
 * status text are computed properties, recalculated from the row list on each render. Save builds
 * a voucher only from rows that have both a ledger and an amount, posts it through the voucher
 * service, and then resets to two blank rows. Keyboard input goes to the shortcut coach first and
 * only then to row navigation.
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
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public class JournalEntry : ComponentBase
{
    private readonly HtmlShortcutCoach _shortcuts = new();
    private List<Ledger> _ledgers = new();
    private readonly List<Row> _rows = new();
    private ElementReference _root;
    /// <summary>
    /// Index of the highlighted row. Clicking, focusing a cell, AddRow and the arrow keys move it,
    /// and Remove pulls it back into range.
    /// </summary>
    private int _cur = 0;
    private DateTime _date = DateTime.Today;
    private string _narration;
    private string _notify;
    private string _okMsg;
    /// <summary>
    /// Set while a row cell has focus, so that arrow and Delete keys typed inside an input do not
    /// move or delete rows.
    /// </summary>
    private bool _editingCell;
    /// <summary>
    /// Guards Save against running twice and is exposed to the shortcut coach as its Busy check.
    /// </summary>
    private bool _saving;

    [Parameter] public BlazorHostBridge Host { get; set; }
    [Inject] private IJSRuntime JS { get; set; }
    [Inject] private VoucherService Vouchers { get; set; }
    [Inject] private MasterDataService Data { get; set; }

    private sealed class Row
    {
        public int LedgerId;
        public decimal Debit;
        public decimal Credit;
        public string Narration;
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "app jv");
        b.AddAttribute(2, "tabindex", "0");
        // The root div is focusable and carries the only keydown handler, so all shortcuts and row
        // navigation pass through OnKey.
        b.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        b.AddElementReferenceCapture(4, el => _root = el);

        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "bar");
        b.AddMarkupContent(7, "<h1>Journal Voucher <span class=\"hi\" style=\"color:var(--dim);font-weight:500;font-size:14px\">जर्नल</span></h1>\r\n    ");
        b.OpenElement(8, "span");
        b.AddAttribute(9, "id", "journalStatus");
        b.AddAttribute(10, "class", "chip " + (Balanced ? "" : "dirty"));
        b.AddContent(11, JournalStatus);
        b.CloseElement();
        b.AddMarkupContent(12, "\r\n    <span class=\"sp\"></span>\r\n    ");
        b.OpenElement(13, "button");
        b.AddAttribute(14, "class", "tbtn");
        b.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTheme));
        b.AddMarkupContent(16, "◐");
        b.CloseElement();
        b.CloseElement();

        if (_notify != null)
        {
            b.OpenElement(17, "div");
            b.AddAttribute(18, "class", "notify");
            b.AddContent(19, _notify);
            b.CloseElement();
        }
        if (_okMsg != null)
        {
            b.OpenElement(20, "div");
            b.AddAttribute(21, "class", "notify");
            b.AddAttribute(22, "style", "background:var(--ok)");
            b.AddContent(23, _okMsg);
            b.CloseElement();
        }

        b.OpenElement(24, "div");
        b.AddAttribute(25, "class", "jvbody");

        b.OpenElement(26, "div");
        b.AddAttribute(27, "class", "jvhead");
        b.OpenElement(28, "div");
        b.AddAttribute(29, "class", "field");
        b.AddMarkupContent(30, "<label>Date</label>\r\n        ");
        b.OpenComponent<DateBox>(31);
        b.AddComponentParameter(32, "id", "journalDate");
        b.AddComponentParameter(33, "Value", _date.ToString("yyyy-MM-dd"));
        b.AddComponentParameter(34, "OnChange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // An unparsable date leaves the previous date in place, but the dirty state is still
            // re-synced.
            if (DateTime.TryParse(e.Value?.ToString(), out var picked)) _date = picked;
            SyncDirty();
        }));
        b.CloseComponent();
        b.CloseElement();
        b.AddMarkupContent(35, "\r\n      ");
        b.OpenElement(36, "div");
        b.AddAttribute(37, "class", "field grow");
        b.AddMarkupContent(38, "<label>Narration</label>\r\n        ");
        b.OpenElement(39, "input");
        b.AddAttribute(40, "id", "journalNarration");
        b.AddAttribute(41, "value", _narration);
        b.AddAttribute(42, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            _narration = e.Value?.ToString();
            SyncDirty();
        }));
        b.AddAttribute(43, "placeholder", "Being… why this journal is passed");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(44, "\r\n\r\n    ");

        b.OpenElement(45, "div");
        b.AddAttribute(46, "class", "jvwrap");
        b.OpenElement(47, "table");
        b.AddAttribute(48, "class", "jvtbl");
        b.AddMarkupContent(49, "<colgroup><col><col class=\"c-amt\"><col class=\"c-amt\"><col><col class=\"c-x\"></colgroup>\r\n        ");
        b.AddMarkupContent(50, "<thead><tr><th class=\"l\">Ledger <span class=\"hi\">खाता</span></th><th>Debit ₹</th><th>Credit ₹</th><th class=\"l\">Line note</th><th></th></tr></thead>\r\n        ");

        b.OpenElement(51, "tbody");
        // Each row reuses the same fixed sequence numbers, 52 to 110, so the diff matches the
        // elements of row N across renders.
        for (int i = 0; i < _rows.Count; i++)
        {
            var r = _rows[i];
            // Copies the loop index so that each handler closure keeps its own row number rather
            // than the final value of i.
            int ri = i;
            b.OpenElement(52, "tr");
            b.AddAttribute(53, "class", ri == _cur ? "cur" : "");
            b.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (ri < _rows.Count) _cur = ri; }));

            b.OpenElement(55, "td");
            b.AddAttribute(56, "class", "l");
            b.OpenElement(57, "select");
            b.AddAttribute(58, "id", "journalLedger-" + ri);
            b.AddAttribute(59, "value", r.LedgerId);
            AddCellFocus(b, 60, ri);
            b.AddAttribute(62, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                // The option values are always "0" or a ledger Id, so choosing the placeholder
                // sets LedgerId back to 0.
                r.LedgerId = int.Parse(e.Value.ToString());
                SyncDirty();
            }));
            b.OpenElement(63, "option");
            b.AddAttribute(64, "value", "0");
            b.AddMarkupContent(65, "— select ledger —");
            b.CloseElement();
            foreach (var led in _ledgers)
            {
                b.OpenElement(66, "option");
                b.AddAttribute(67, "value", led.Id);
                b.AddContent(68, led.Name);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(69, "\r\n                  ");

            b.OpenElement(70, "td");
            b.OpenElement(71, "input");
            b.AddAttribute(72, "id", "journalDebit-" + ri);
            b.AddAttribute(73, "class", "gnum");
            b.AddAttribute(74, "inputmode", "decimal");
            b.AddAttribute(75, "data-min", "0");
            b.AddAttribute(76, "data-decimals", "2");
            b.AddAttribute(77, "value", Num(r.Debit));
            AddCellFocus(b, 78, ri);
            b.AddAttribute(80, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                // Dec turns blank or invalid text into 0. A positive debit clears the credit, so a
                // row never holds both amounts, while typing 0 leaves any credit untouched.
                r.Debit = Dec(e);
                if (r.Debit > 0) r.Credit = 0;
                SyncDirty();
            }));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(81, "\r\n                  ");

            b.OpenElement(82, "td");
            b.OpenElement(83, "input");
            b.AddAttribute(84, "id", "journalCredit-" + ri);
            b.AddAttribute(85, "class", "gnum");
            b.AddAttribute(86, "inputmode", "decimal");
            b.AddAttribute(87, "data-min", "0");
            b.AddAttribute(88, "data-decimals", "2");
            b.AddAttribute(89, "value", Num(r.Credit));
            AddCellFocus(b, 90, ri);
            b.AddAttribute(92, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                // This mirrors the debit handler. For example, typing 40 here on a row that holds
                // Dr 40 sets the credit to 40 and the debit to 0.
                r.Credit = Dec(e);
                if (r.Credit > 0) r.Debit = 0;
                SyncDirty();
            }));
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(93, "\r\n                  ");

            b.OpenElement(94, "td");
            b.AddAttribute(95, "class", "l");
            b.OpenElement(96, "input");
            b.AddAttribute(97, "id", "journalNote-" + ri);
            b.AddAttribute(98, "class", "lnote-in");
            b.AddAttribute(99, "value", r.Narration);
            AddCellFocus(b, 100, ri);
            b.AddAttribute(102, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                r.Narration = e.Value?.ToString();
                SyncDirty();
            }));
            b.AddAttribute(103, "placeholder", "optional");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(104, "\r\n                  ");

            b.OpenElement(105, "td");
            b.OpenElement(106, "button");
            b.AddAttribute(107, "class", "xr");
            b.AddAttribute(108, "title", "Remove line");
            b.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(ri)));
            b.AddMarkupContent(110, "✕");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(111, "\r\n        ");

        b.OpenElement(112, "tfoot");
        b.OpenElement(113, "tr");
        b.AddAttribute(114, "class", "jvtot");
        b.AddMarkupContent(115, "<td class=\"l\">Total</td>\r\n            ");
        b.OpenElement(116, "td");
        b.AddAttribute(117, "class", "num " + (Balanced ? "ok" : ""));
        b.OpenElement(118, "b");
        b.AddContent(119, Money(TotalDr));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(120, "\r\n            ");
        b.OpenElement(121, "td");
        b.AddAttribute(122, "class", "num " + (Balanced ? "ok" : ""));
        b.OpenElement(123, "b");
        b.AddContent(124, Money(TotalCr));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(125, "\r\n            ");
        b.OpenElement(126, "td");
        b.AddAttribute(127, "class", "l");
        b.AddAttribute(128, "colspan", "2");
        // When totals are Dr 150 and Cr 100, this shows "Difference ₹50.00 (Cr short)". The Dr and
        // Cr sides swap when credits exceed debits.
        if (Balanced)
        {
            b.AddMarkupContent(129, "<span class=\"jvok\">Balanced ✓</span>");
        }
        else
        {
            b.OpenElement(130, "span");
            b.AddAttribute(131, "class", "jvdiff");
            b.AddContent(132, "Difference ");
            b.AddContent(133, Money(Math.Abs(TotalDr - TotalCr)));
            b.AddContent(134, " (");
            b.AddContent(135, TotalDr > TotalCr ? "Cr short" : "Dr short");
            b.AddContent(136, ")");
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(137, "\r\n      ");

        b.OpenElement(138, "button");
        b.AddAttribute(139, "class", "abtn");
        b.AddAttribute(140, "style", "margin:10px");
        b.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRow));
        b.AddMarkupContent(142, "<kbd>Ctrl+Enter</kbd> Add line");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(143, "\r\n\r\n  ");

        b.OpenComponent<HtmlShortcutBar>(144);
        b.AddComponentParameter(145, "Coach", _shortcuts);
        // Re-renders after a shortcut bar action, because that action runs outside this
        // component's own event handlers.
        b.AddComponentParameter(146, "OnInvoked", EventCallback.Factory.Create(this, StateHasChanged));
        b.CloseComponent();
        b.CloseElement();
    }

    /// <summary>
    /// This uses two consecutive sequence numbers, seq and seq+1, which is why each caller skips a
    /// number before its next attribute (60, then 62).
    /// </summary>
    private void AddCellFocus(RenderTreeBuilder b, int seq, int ri)
    {
        b.AddAttribute(seq, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _cur = ri; _editingCell = true; }));
        b.AddAttribute(seq + 1, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, () => { _editingCell = false; }));
    }

    private static bool HasContent(Row r)
        => JournalEntrySafety.HasContent(r.LedgerId, r.Debit, r.Credit, r.Narration);

    private static bool IsComplete(Row r)
        => JournalEntrySafety.IsComplete(r.LedgerId, r.Debit, r.Credit);

    /// <summary>
    /// A row is incomplete when it has started content but lacks what IsComplete requires. Either
    /// this check or Balanced failing blocks saving.
    /// </summary>
    private bool HasIncompleteRow => _rows.Any(r => HasContent(r) && !IsComplete(r));

    /// <summary>Only Save may create a row; clearing a control cannot persist a false Dr 0 line.</summary>
    private IEnumerable<Row> Postable => _rows.Where(r => r.LedgerId > 0 && (r.Debit > 0 || r.Credit > 0));
    /// <summary>
    /// Totals count only postable rows. A row with an amount but no ledger adds nothing here,
    /// though it still counts as incomplete.
    /// </summary>
    private decimal TotalDr => Postable.Sum(r => r.Debit);
    private decimal TotalCr => Postable.Sum(r => r.Credit);
    private int PostedLines => Postable.Count();
    /// <summary>
    /// Balanced needs no incomplete rows, at least two postable lines, rounded totals that are
    /// equal, and a nonzero debit total. For example, Dr 100 on one ledger and Cr 100 on another
    /// gives 2 lines and 100 = 100, so the check passes.
    /// </summary>
    private bool Balanced => !HasIncompleteRow && PostedLines >= 2 && Rounding.Money(TotalDr) == Rounding.Money(TotalCr) && TotalDr > 0;
    private string JournalStatus
    {
        get
        {
            // The incomplete state is checked first, so it overrides both the "Dr ≠ Cr" text and
            // the "Add two lines" text.
            if (HasIncompleteRow)
                return "Incomplete row";
            return Balanced ? "Balanced ✓" : PostedLines >= 2 ? "Dr ≠ Cr" : "Add two lines";
        }
    }

    private bool HasUnsavedChanges
        => _date.Date != DateTime.Today || !string.IsNullOrWhiteSpace(_narration) || _rows.Any(HasContent);

    protected override void OnInitialized()
    {
        BuildShortcuts();
        // If loading ledgers fails, the ledger list stays empty and the error is shown in the
        // notify banner. The two blank rows are still added.
        try { _ledgers = Data.Ledgers(true); }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not load ledgers"); }
        _rows.Add(new Row());
        _rows.Add(new Row());
    }

    private void BuildShortcuts()
    {
        // Marks the coach as busy while a save is in progress.
        _shortcuts.Busy = () => _saving;
        _shortcuts.Add("Enter", true, "Add line", () => { AddRow(); return Task.CompletedTask; }, "＋");
        // The final argument gates the Save shortcut on Balanced. Save also repeats its own checks
        // when called from the shortcut, and F9 is registered as a second key for it.
        _shortcuts.Add("S", true, "Save", () => { Save(); return Task.CompletedTask; }, "💾", true, () => Balanced)
            .Alias("F9");
        _shortcuts.Add("N", true, "New", NewEntry, "↺");
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focus goes to the root only on the first render, so keys reach OnKey without a click
        // first. Later renders leave focus wherever the user put it.
        if (first) await _root.FocusAsync();
    }

    private void AddRow() { _rows.Add(new Row()); _cur = _rows.Count - 1; }

    private void Remove(int i)
    {
        // Out-of-range indexes are ignored, and the table never drops below two rows. For example,
        // with 3 rows, _cur at 2 and row 2 removed, _cur becomes 1.
        if (i < 0 || i >= _rows.Count || _rows.Count <= 2) return;
        _rows.RemoveAt(i);
        if (_cur >= _rows.Count) _cur = Math.Max(0, _rows.Count - 1);
        SyncDirty();
    }

    private void Save()
    {
        // Each failed check sets _notify and returns without touching the rows, so the user's
        // entries stay on screen.
        if (_saving) return;
        if (HasIncompleteRow)
        {
            _notify = "Complete or clear every started row — choose a ledger and enter either Debit or Credit.";
            return;
        }
        if (!Balanced)
        {
            _notify = PostedLines < 2 ? "A journal needs at least two lines with a ledger and an amount."
                                      : "Not balanced — total Debit must equal total Credit.";
            return;
        }

        _saving = true;
        try
        {
            // Only postable rows become voucher lines. Blank narrations are stored as null and
            // others are trimmed.
            var j = new JournalVoucher
            {
                VoucherDate = _date,
                Narration = string.IsNullOrWhiteSpace(_narration) ? null : _narration.Trim(),
                Lines = Postable.Select(r => new JournalVoucherLine
                {
                    LedgerId = r.LedgerId,
                    DebitAmount = r.Debit,
                    CreditAmount = r.Credit,
                    Narration = string.IsNullOrWhiteSpace(r.Narration) ? null : r.Narration.Trim()
                }).ToList()
            };
            var res = Vouchers.CreateJournal(j);
            // A failed result shows the service's error and skips Reset, so the entered lines
            // remain for correction.
            if (!res.Success) { _notify = res.Error; return; }
            // The totals are read before Reset clears the rows, so the message reflects the
            // voucher just posted.
            _okMsg = $"✓ {res.Value.VoucherNumber} posted · Dr ₹{TotalDr:N2} = Cr ₹{TotalCr:N2}";
            Reset();
        }
        catch (Exception ex) { _notify = UiErrorReporter.Report(ex, "Could not save"); }
        finally { _saving = false; }
    }

    /// <summary>
    /// Reset restores the same starting state as OnInitialized and marks the host clean. It leaves
    /// _okMsg in place, so a success message stays visible on the new blank voucher.
    /// </summary>
    private void Reset()
    {
        _rows.Clear();
        _rows.Add(new Row());
        _rows.Add(new Row());
        _cur = 0;
        _narration = null;
        _date = DateTime.Today;
        _notify = null;
        Host?.SetDirty(false);
    }

    private async Task NewEntry()
    {
        // Confirmation is asked only when there is something to lose. Cancelling the browser
        // confirm dialog keeps the current voucher unchanged.
        if (HasUnsavedChanges
            && !await JS.InvokeAsync<bool>("confirm", "Clear this unsaved journal and start a new one?\nयह अधूरा जर्नल हटाकर नया शुरू करें?"))
            return;
        Reset();
    }

    private void SyncDirty() => Host?.SetDirty(HasUnsavedChanges);

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private async Task OnKey(KeyboardEventArgs e)
    {
        // Registered shortcuts take priority. When one handles the key, row navigation is skipped.
        if (await _shortcuts.HandleAsync(e)) return;
        if (_editingCell) return;
        switch (e.Key)
        {
            case "ArrowDown": _cur = Math.Min(_rows.Count - 1, _cur + 1); break;
            case "ArrowUp": _cur = Math.Max(0, _cur - 1); break;
            case "Delete": Remove(_cur); break;
        }
    }

    /// <summary>
    /// Money always uses en-IN grouping, so 150000 is shown as ₹1,50,000.00.
    /// </summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));
    /// <summary>
    /// Num shows zero as an empty input and drops trailing zeros, so 12.50 is shown as "12.5".
    /// </summary>
    private static string Num(decimal d) => d == 0 ? "" : d.ToString("0.##");
    /// <summary>
    /// Dec uses the current culture's parsing and returns 0 for null, blank or invalid text.
    /// </summary>
    private static decimal Dec(ChangeEventArgs e) => decimal.TryParse(e.Value?.ToString(), out var d) ? d : 0;
}
