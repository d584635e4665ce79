/*
 * Backs the party list and edit form: a filtered list on the left, and on the right an edit copy
 * of the chosen party with its ledger balance card. Opening a party re-reads it by id and clones
 * it into _editing, so typing never touches the list rows until Save writes it and reloads the
 * list. Every field edit goes through Set and Changed, which mark the form Edited, clear messages
 * and drop any duplicate approval. Leaving the form (row click, New, Esc, Back) goes through
 * GuardExit, which either runs the move at once or parks it in _confirmNext behind the Save /
 * Discard / Keep prompt. The host is told about unsaved changes through SyncDirty after each state
 * change.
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

public partial class PartyMaster : ComponentBase
{
    /// <summary>
    /// Optional bridge to the hosting window; it supplies the party to open first, the dirty flag
    /// sink, navigation and the Excel import, and each use checks it for null.
    /// </summary>
    [Parameter] public BlazorHostBridge? Host { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private ReportService Reports { get; set; } = default!;

    [Inject] private MasterDataService Data { get; set; } = null!;
    /// <summary>
    /// The visible page of parties; _cur indexes into it, so every reload clamps the cursor.
    /// </summary>
    private List<Party> _list = new();
    private string _query = "", _stateText = "";
    private List<Party> _similar = new();   // left-register: the lookalikes shown when Save holds
    private ElementReference _root;
    private int _total, _cur;                                 // left-register total count; keyboard cursor
    private PartyType? _partyFilter;                          // left-register card filter: null = all parties
    /// <summary>
    /// The detached copy being edited; null means no form is open and the right pane shows the
    /// pick-a-party hint.
    /// </summary>
    private Party? _editing;
    private FormMode _mode = FormMode.List;
    private RecState _state = RecState.Clean;                 // form Dirty/Clean flag
    private string? _notify, _okMsg;                          // line-2 notify • • OK / error band
    private string? _confirm;                                 // cp Confirm — the unsaved-changes prompt
    /// <summary>
    /// The navigation parked by GuardExit; it runs only after Save succeeds or the edit is
    /// discarded.
    /// </summary>
    private Action? _confirmNext;
    private bool _duplicateApproved;                          // user chose to save a look-alike anyway
    private decimal _balance;                                 // form account card — current balance
    /// <summary>
    /// Date of the ledger's last entry; null with a non-zero balance is shown as opening balance
    /// only.
    /// </summary>
    private DateTime? _lastEntry;

    protected override void OnInitialized()
    {
        // Load the unfiltered list first so the screen has rows even when no target party is
        // handed over or it is not found.
        ReloadList();
        // Hand-off from the host: open the target party's edit form.
        // Resolved by the party's NAME as the search, because the form opener works against
        // the list's cursor (OpenCurrent).

        if (Host?.InitialPartyId is { } wanted &&
            Data.GetParty(wanted) is { } target)                    // read directly by id
        {
            // Filtering by the target's name and reloading puts it in _list, so the cursor can
            // point at it and OpenCurrent can open it; if the name search does not return that id,
            // the list stays filtered and no form opens.
            _query = target.Name;
            ReloadList();
            var row = _list.FindIndex(p => p.Id == wanted);
            if (row >= 0) { _cur = row; OpenCurrent(); }
        }
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Focus the root div on first render so its onkeydown handler receives Ctrl shortcuts and
        // arrow keys without a click.
        if (first) await _root.FocusAsync();
    }

    /// <summary>Left-register: reload the searchable list — one page (2000) feeding LEFT-REGISTER's
    /// scrollable box, and a count-only query for the LEFT-REGISTER footer.</summary>
    private void ReloadList()
    {
        // A blank or whitespace query is passed as null, meaning no text filter.
        var term = string.IsNullOrWhiteSpace(_query) ? null : _query.Trim();
        try
        {
            _list = Data.Parties(term, _partyFilter, 2000);
            _total = Data.CountParties(term, _partyFilter);
            // Keep the cursor inside the new list: cursor 7 with a 3-row result becomes 2; an
            // empty result gives 0.
            if (_cur >= _list.Count) _cur = Math.Max(0, _list.Count - 1);
        }
        catch (Exception ex)
        {
            // On failure _list and _total keep their previous values and the error text goes to
            // the notify band.
            _notify = UI.Common.UiErrorReporter.Report(ex, "Could not load parties");
        }
    }

    private void SetMode(FormMode m)
    {
        _mode = m;
        // Only List mode clears the edit copy; callers entering Form must set _editing before
        // calling, as OpenCurrent and NewParty do.
        if (m == FormMode.List) { _editing = null; _notify = null; _okMsg = null; }
    }

    private void Set(Action apply) { apply(); Changed(); }
    private void Set(Action<string> apply, ChangeEventArgs e) { apply(e.Value?.ToString() ?? ""); Changed(); }

    private void Changed()
    {
        _state = RecState.Edited;
        _notify = null;
        _okMsg = null;
        // The duplicate approval is also dropped below, so renaming after Create separate party
        // forces a fresh similarity check.
        _similar.Clear();            // the prompt reflects what's in the field — stale after any edit
        _duplicateApproved = false;
        SyncDirty();
    }
    /// <summary>Tell the host whether this form has unsaved changes.</summary>
    private void SyncDirty() => Host?.SetDirty(_mode == FormMode.Form && _state == RecState.Edited);

    /// <summary>
    /// Whitespace-only text becomes null and anything else is trimmed, so "  Pune " is stored as
    /// "Pune" and an emptied field clears the value.
    /// </summary>
    private static string? Blank(string v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    private static string PartyTypeText(PartyType type) => type switch    // LEFT-REGISTER row tag
    {
        PartyType.Supplier => "Supplier",
        PartyType.Both => "Both",
        _ => "Customer",
    };

    /// <summary>
    /// Unparseable or empty input becomes 0 rather than an error, using the current culture; typing
    /// "12x" into Credit limit stores 0.
    /// </summary>
    private static decimal Dec(ChangeEventArgs e) => decimal.TryParse(e.Value?.ToString(), out var d) ? d : 0;
    private static int Int(ChangeEventArgs e) => int.TryParse(e.Value?.ToString(), out var i) ? i : 0;

    // navigation

    private void OpenRow(int i) { _cur = i; GuardExit(OpenCurrent); }   // rail-open: click opens now • unsaved changes get the prompt
    private void OpenCurrent()
    {
        // An out-of-range cursor, such as 0 on an empty list, opens nothing.
        if (_cur < 0 || _cur >= _list.Count) return;
        Party? party;
        try { party = Data.GetParty(_list[_cur].Id); }     // fresh read
        catch (Exception ex) { _notify = UI.Common.UiErrorReporter.Report(ex, "Could not open party"); return; }
        if (party == null) return;
        // The fresh read is cloned so edits stay off the fetched object until Save.
        _editing = Clone(party);
        _stateText = StateDisplay(party.StateCode);
        _state = RecState.Clean;
        _notify = null; _okMsg = null;
        // Order matters: _editing must be set before SetMode(Form), and LoadPosition runs after
        // because ShowsAccountCard reads _editing.
        SetMode(FormMode.Form);
        LoadPosition();
        SyncDirty();
    }

    /// <summary>The LEFT-REGISTER card filter — re-load at once (an onclick, not onchange).</summary>
    private void SetPartyFilter(PartyType? filter)
    {
        _partyFilter = filter;
        // A new filter can return a different list, so the cursor restarts at the top instead of
        // keeping an index into the old rows.
        _cur = 0;
        ReloadList();
    }

    /// <summary>Can this operator see ledgers at all? The same Reports:View a statement needs.</summary>
    private bool CanSeeAccount => Session.Can("Reports", PermissionAction.View);

    /// <summary>A saved party that HAS a ledger — the only one with a balance or a statement.</summary>
    private bool ShowsAccountCard => _editing is { Id: > 0, LedgerId: > 0 } && CanSeeAccount;

    /// <summary>Current balance + last entry for the saved party's ledger. Read-only; one turnover query.</summary>
    private void LoadPosition()
    {
        // Reset first so a previous party's figures never show on a party without a ledger or when
        // the read fails.
        _balance = 0; _lastEntry = null;
        if (!ShowsAccountCard) return;
        try
        {
            // Today, on purpose: "balance" must mean where the account stands NOW.
            (_balance, _lastEntry) = Reports.LedgerPosition(_editing!.LedgerId, DateTime.Today);
        }
        catch (Exception ex)
        {
            _notify = UI.Common.UiErrorReporter.Report(ex, "Could not read the party's balance");
        }
    }

    /// <summary>Plain words: this party, to us. positive == they owe us, negative == we owe them.</summary>
    private string BalanceWords =>
        _balance > 0.005m ? "To collect" : _balance < -0.005m ? "To pay" : "Settled";

    /// <summary>
    /// Uses the same half-paisa band as BalanceWords: 0.004 is settled, 1250 shows as collect with
    /// "Dr" beside ₹1,250.00.
    /// </summary>
    private string BalanceClass => _balance > 0.005m ? "collect" : _balance < -0.005m ? "pay" : "settled";

    /// <summary>Money as the suite shows it — ₹, thousands, two places. Display only.</summary>
    private static string Money(decimal d) => "₹" + d.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>Form account card [Ctrl+L]: jump to the open party's account statement by its ledger id.</summary>
    private void OpenStatement()
    {
        // The route carries the ledger id, for example ledger 42 becomes "account-statement:42"; a
        // new or ledger-less party sends nothing.
        if (ShowsAccountCard) Host?.RequestNavigate($"account-statement:{_editing!.LedgerId}");
    }

    /// <summary>
    /// A new party (Id 0) needs Create permission; an existing one needs Edit.
    /// </summary>
    private bool CanSave => _editing != null &&
        Session.Can("Parties", _editing.Id == 0 ? PermissionAction.Create : PermissionAction.Edit);

    private void NewParty()
    {
        // Checked before GuardExit so a user without permission is not asked about unsaved changes
        // for nothing.
        if (!Session.Can("Parties", PermissionAction.Create))
        {
            _notify = "You do not have permission to add parties. · नई पार्टी जोड़ने की अनुमति नहीं है।";
            return;
        }
        GuardExit(() =>
        {
            // Defaults the state to the current company's; with no company the code is empty,
            // StateDisplay gives blank text and Save then refuses until a state is chosen.
            var stateCode = Session.CurrentCompany?.StateCode ?? "";
            _editing = new Party
            {
                PartyType = PartyType.Customer, // default Party type to Customer
                IsActive = true,
                StateCode = stateCode,
                OpeningBalanceType = BalanceType.Credit, // Opening ₹ is only taken on a new party
            };
            _stateText = StateDisplay(stateCode);
            _similar.Clear();
            _duplicateApproved = false;
            _state = RecState.Clean;
            _notify = null; _okMsg = null;
            SetMode(FormMode.Form);
            SyncDirty();
        });
    }

    /// <summary>Save the open party. Returns true only when it was actually written — the unsaved-changes
    /// prompt must know whether a failed save should keep the user on the form.</summary>
    private bool Save()
    {
        if (_editing == null) return false;
        if (!CanSave)
        {
            _notify = "You do not have permission to save this party. · इस पार्टी को सेव करने की अनुमति नहीं है।";
            return false;
        }
        try
        {
            // State is resolved before anything is written, so a half-typed state text cannot
            // leave a stale code on the party.
            if (!ResolveState())
            {
                _notify = "Choose a valid state. Type a few letters and select it. · सही राज्य चुनें।";
                return false;
            }
            var name = _editing.Name?.Trim();
            // A NEW party whose name is close to one already on file is usually the SAME party
            // typed twice — and every later ledger posting could then point at either copy.
            // Ask once; "Create separate party" then saves it anyway.
            if (_editing.Id == 0 && !_duplicateApproved)
            {
                // Up to five lookalikes are fetched; a non-empty result fills _similar, which
                // opens the lookalike dialog, and the save stops here returning false.
                _similar = Data.SimilarParties(name ?? "", 5);
                if (_similar.Count > 0) return false;
            }
            var r = Data.SaveParty(_editing);
            if (!r.Success)
            {
                _notify = r.Error;          // stay Editing
                _okMsg = null;
                return false;
            }
            // saved-OK: Clean state • notify cleared • OK message shown • Party Master record set refreshed.
            _state = RecState.Clean;
            _notify = null;
            _similar.Clear();
            _duplicateApproved = false;
            // A blank name falls back to "Party" in the confirmation text.
            _okMsg = "✓ " + (string.IsNullOrWhiteSpace(name) ? "Party" : name) + " saved · सेव हो गया";
            SyncDirty();
            // The stored row is read back so the form carries its new RowVersion, and a second
            // save of the same open party is not taken for another user's change.
            if (Data.GetParty(_editing.Id) is { } saved) _editing = Clone(saved);
            // Reload so a new or renamed party appears in the list, then refresh the balance card
            // for the saved copy.
            ReloadList();
            LoadPosition();
            return true;
        }
        catch (Exception ex)
        {
            _notify = UI.Common.UiErrorReporter.Report(ex, "Could not save");
        }
        return false;
    }

    /// <summary>The entered GSTIN's “check digit” doesn't match what its other 14 characters
    /// compute to, per <see cref="Gstin.IsChecksumValid"/> — a one-character typo. Shown here,
    /// not only at save, so the operator who typed it sees it while looking at the GST
    /// certificate they're copying from.</summary>
    private bool GstinCheckDigitFails =>
        !string.IsNullOrWhiteSpace(_editing?.Gstin) &&
        Gstin.IsValidFormat(_editing!.Gstin!) &&
        !Gstin.IsChecksumValid(_editing.Gstin!);

    /// <summary>
    /// Runs when the GSTIN field is committed, after oninput has already stored the raw text; it
    /// re-stores it trimmed and upper-cased.
    /// </summary>
    private void GstinChanged(ChangeEventArgs e)
    {
        // A full 15-character GSTIN already states the party's GST state (its first two
        // digits).
        var raw = e.Value?.ToString()?.Trim().ToUpperInvariant();
        _editing!.Gstin = Blank(raw ?? "");
        // Only a correctly formed GSTIN overrides the state; a code StateCodeOf cannot map becomes
        // empty, blanking the state text.
        if (!string.IsNullOrEmpty(raw) && Gstin.IsValidFormat(raw))
        {
            _editing.StateCode = Gstin.StateCodeOf(raw) ?? "";
            _stateText = StateDisplay(_editing.StateCode);
        }
        Changed();
    }

    /// <summary>State is a description — type a few letters and Tab — not a codes-and-numbers field.
    /// Resolved on change so the code doesn't drift behind the visible field.</summary>
    private void ResolveStateChanged(ChangeEventArgs e)
    {
        _stateText = e.Value?.ToString() ?? "";
        // Changed is raised only on a successful resolve; unresolved text stays as typed and the
        // state code keeps its previous value.
        if (ResolveState()) Changed();
    }

    /// <summary>Resolve the typed state — type "maha" and Tab, never the codes-and-numbers headache
    /// of typing <c>27</c>. An unrecognised entry resolves to nothing, which Save refuses.</summary>
    private bool ResolveState()
    {
        if (_editing is null) return false;

        // Exact matches come first: the code alone, the name alone, or the full "code · name" text
        // the datalist offers.
        var typed = _stateText.Trim();
        var state = GstStateCodes.All.FirstOrDefault(s =>
            string.Equals(s.Code, typed, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(s.Name, typed, StringComparison.OrdinalIgnoreCase) ||
            string.Equals($"{s.Code} · {s.Name}", typed, StringComparison.OrdinalIgnoreCase));

        // A PARTIAL typing "maha" is accepted — but only when it is unambiguous: a STARTS-WITH
        // match. Exactly one candidate resolves; anything else waits.
        if (state is null)
        {
            var candidates = GstStateCodes.All
                .Where(s => s.Name.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Partial text is matched against names only; zero or several starting matches leave
            // the state unresolved, and an empty entry matches every name by StartsWith, so it
            // resolves only if a single state is listed.
            if (candidates.Count != 1) return false;
            state = candidates[0];
        }

        _editing!.StateCode = state.Code;
        // The field is rewritten to the canonical "code · name" form, so "maha" becomes that
        // state's full display text.
        _stateText = StateDisplay(state.Code);
        return true;
    }

    /// <summary>
    /// An unknown or empty code displays as empty text.
    /// </summary>
    private static string StateDisplay(string code) =>
        GstStateCodes.All.FirstOrDefault(s => s.Code == code) is { } s ? $"{s.Code} · {s.Name}" : "";

    private void CancelDuplicate()          // go back: fix the name, nothing saved
    {
        // The form stays Edited and the name can be changed; the next Save checks for lookalikes
        // again.
        _similar.Clear();
        _duplicateApproved = false;
    }

    private void CreateAnyway()
    {
        _similar.Clear();
        // Approval is set before Save so the lookalike check is skipped on this attempt; it stays
        // set until the next edit or a successful save.
        _duplicateApproved = true;
        Save();
    }

    /// <summary>Import a Party list from an Excel workbook through the host; the list reloads after a successful import.</summary>
    private void ImportExcel()
    {
        if (!Session.Can("Parties", PermissionAction.Create) || Host?.ImportParties == null) return;
        // The host runs the import and reports success; on cancel or failure the list and messages
        // are left as they were.
        if (!Host.ImportParties()) return;  // cancelled / failed
        ReloadList();
        _okMsg = "✓ Excel parties imported · Excel से पार्टियाँ आ गईं";
    }

    /// <summary>Unsaved-changes prompt: clean → navigate at once; dirtied + nav → show Confirm prompt before navigating.</summary>
    private void GuardExit(Action next)
    {
        // A clean form or list mode runs the action immediately; only an edited form parks it
        // behind the prompt.
        if (_mode != FormMode.Form || _state != RecState.Edited) { next(); return; }
        // An empty or missing name is shown as "this party".
        _confirm = $"Unsaved changes to {(_editing?.Name?.Length > 0 ? _editing!.Name : "this party")}.";
        _confirmNext = next;
    }
    private void ConfirmKeep()
    {
        _confirm = null;
        // The parked action is dropped; nothing navigates.
        _confirmNext = null;
    }

    private void ConfirmSave()
    {
        // The parked action is captured before the prompt fields are cleared; when Save returns
        // false, such as when the lookalike dialog opens, it is dropped and the user must navigate
        // again.
        var next = _confirmNext;
        _confirm = null;
        _confirmNext = null;
        // If the save rejected (duplicate party / validation), stay on the form —
        // proceeding would look like the user abandoned the edit.
        if (Save() && next != null) next();
    }

    private void ConfirmDiscard()
    {
        var next = _confirmNext;
        _confirm = null;
        _confirmNext = null;
        // Marked clean before running the action so that action, and any later GuardExit, goes
        // through without prompting; the edits themselves vanish when the action replaces or nulls
        // _editing.
        _state = RecState.Clean;
        SyncDirty();
        next?.Invoke();
    }

    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");

    private async Task OnKey(KeyboardEventArgs e)
    {
        if (_confirm != null)                       // prompt is open: Esc = keep editing
        {
            // While the prompt is open every other key is swallowed, so shortcuts cannot act
            // behind it.
            if (e.Key == "Escape") ConfirmKeep();
            return;
        }
        // Ctrl shortcuts are checked before the mode switch so they work from both the list and
        // the form.
        if (e.CtrlKey && e.Key is "s" or "S") { Save(); return; }
        if (e.CtrlKey && e.Key is "n" or "N") { NewParty(); return; }
        if (e.CtrlKey && e.Key is "f" or "F") { await JS.InvokeVoidAsync("dalrovioFocus", "findBox"); return; }
        if (e.CtrlKey && e.Key is "l" or "L") { OpenStatement(); return; }

        if (_mode == FormMode.List)
        {
            switch (e.Key)
            {
                case "ArrowDown": _cur = Math.Min(_list.Count - 1, _cur + 1); break;
                case "ArrowUp": _cur = Math.Max(0, _cur - 1); break;
                case "Home": _cur = 0; break;
                case "End": _cur = _list.Count - 1; break;
                case "Enter": OpenCurrent(); break;
                // In list mode Esc first clears an active search; with an empty query it does
                // nothing.
                case "Escape": if (!string.IsNullOrEmpty(_query)) { _query = ""; ReloadList(); } break;
            }
        }
        else if (e.Key == "Escape")
        {
            // In form mode Esc returns to the list, through the prompt when the form has unsaved
            // edits.
            GuardExit(() => SetMode(FormMode.List));   // unsaved-changes prompt if dirtied • else back to LEFT-REGISTER picker
        }
    }

    /// <summary>
    /// Field-by-field copy that Save sends back, including LedgerId, IsSystem and RowVersion; a
    /// Party field not listed here stays at its default on the edit copy and is saved that way.
    /// </summary>
    private static Party Clone(Party p) => new()
    {
        Id = p.Id, Name = p.Name, PartyType = p.PartyType, Gstin = p.Gstin, Pan = p.Pan,
        Address = p.Address, City = p.City, Pincode = p.Pincode, StateCode = p.StateCode,
        ContactPerson = p.ContactPerson, Phone = p.Phone, Email = p.Email,
        CreditLimit = p.CreditLimit, CreditDays = p.CreditDays, IsWholesale = p.IsWholesale,
        OpeningBalance = p.OpeningBalance, OpeningBalanceType = p.OpeningBalanceType,
        LedgerId = p.LedgerId, IsActive = p.IsActive, IsSystem = p.IsSystem, RowVersion = p.RowVersion,
    };

    private enum FormMode { List, Form }
    private enum RecState { Clean, Edited }             // form Dirty/Clean flag
}   // class PartyMaster
