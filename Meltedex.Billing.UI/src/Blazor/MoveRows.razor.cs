/*
 * Reviews import rows in pages and sends every correction to the server as a preview-only save.
 * Each grid load asks Import.RowsAsync for one page of the session's rows, filtered by tab,
 * problem field and search text. Each edit, skip or bulk action goes through Preview, which
 * replaces the summary and reloads the current page, so counts, problem groups and the question
 * always come from the server. The local sets only drive display: changed cells, selected rows,
 * rows unticked from the current question and rows answered one by one. OnInitializedAsync must
 * run first, since it sets the summary, column order and first page; Done and Add hand the last
 * previewed summary and the MRP choice to the parent.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Api.Import;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class MoveRows : ComponentBase
{
    /// <summary>
    /// Used both in the row query and in the paging arithmetic: page index 2 covers rows 101–150.
    /// </summary>
    private const int PageSize = 50;
    /// <summary>
    /// Fixed choices offered as buttons in the question panel, the group panels and the bulk "Set
    /// GST %" and "Set unit" menus.
    /// </summary>
    private static readonly string[] Rates = ["0", "5", "12", "18", "28"];
    private static readonly string[] Units = ["PCS", "KG", "BOX", "LTR", "MTR", "PKT"];
    /// <summary>
    /// Culture used by N, which formats with "N0" and no decimals.
    /// </summary>
    private static readonly CultureInfo India = new("en-IN");

    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Parameter, EditorRequired] public IMasterImportClient Import { get; set; } = null!;
    [Parameter, EditorRequired] public string Entity { get; set; } = "items";
    [Parameter, EditorRequired] public CloudImportReview Review { get; set; } = null!;
    [Parameter] public string FileName { get; set; } = "";
    [Parameter] public string? StartField { get; set; }
    [Parameter] public bool UseMrp { get; set; }
    [Parameter] public bool AiConfirmed { get; set; }
    [Parameter, EditorRequired] public EventCallback<(CloudImportSummary? Changed, bool UseMrp)> OnDone { get; set; }
    /// <summary>The import wizard's layout: Status and Act columns, a Back button and an Add button instead of Done.</summary>
    [Parameter] public bool ImportLayout { get; set; }
    [Parameter] public EventCallback<(CloudImportSummary? Changed, bool UseMrp)> OnAdd { get; set; }
    [Parameter] public EventCallback OnBack { get; set; }
    [Parameter] public string BackLabel { get; set; } = "Back";
    [Parameter] public string? Message { get; set; }
    [Parameter] public bool Busy { get; set; }

    /// <summary>
    /// Replaced after every successful preview; _changed stays null until one succeeds, so Done and
    /// Add pass null when nothing was changed.
    /// </summary>
    private CloudImportSummary _summary = null!;
    private CloudImportSummary? _changed;
    /// <summary>
    /// Cells shown as "Changed by your answer"; entries are only ever added.
    /// </summary>
    private readonly HashSet<(int Row, string Field)> _changedCells = [];
    private List<string> _columns = [];
    private ImportRowPageResult? _page;
    private string? _field;
    private string? _search;
    /// <summary>
    /// Tab key sent as the row filter: "all", "fix", "ready" or "left".
    /// </summary>
    private string _show = "fix";
    private string? _menu;
    private string? _error;
    private int _pageIndex;
    private bool _busy;
    private bool _useMrp;
    private bool _allSelected;
    /// <summary>
    /// The offer to apply a single-cell fix to similar rows; paging, tab and field changes drop it.
    /// </summary>
    private Strip? _strip;
    /// <summary>
    /// Debounce token for the search box; each keystroke cancels the previous one.
    /// </summary>
    private CancellationTokenSource? _typing;
    /// <summary>
    /// One-shot flag that OnAfterRenderAsync consumes to scroll a new strip into view.
    /// </summary>
    private bool _revealStrip;
    /// <summary>
    /// Group key the _untick set belongs to, so unticks never carry over to a different question.
    /// </summary>
    private string? _untickFor;
    /// <summary>
    /// The three largest groups for the chosen field; single-row problems are left to the cell
    /// editor.
    /// </summary>
    private IEnumerable<CloudImportIssueGroup> FieldGroups => _summary.IssueGroups
        .Where(g => g.Field == _field && g.Count > 1)
        .OrderByDescending(g => g.Count)
        .Take(3);
    private readonly HashSet<int> _selected = [];
    private readonly HashSet<int> _untick = [];
    // Rows the user answered herself, so the Status column reads "Your answer" on them.
    private readonly HashSet<(int Row, string Field)> _ownAnswer = [];
    /// <summary>
    /// Text typed per group key, kept until that group's answer succeeds.
    /// </summary>
    private readonly Dictionary<string, string> _groupValues = new();

    /// <summary>
    /// Both layouts show the same four counts from the page, in a different order and with
    /// different labels.
    /// </summary>
    private IEnumerable<(string Key, string Label, int Count)> Tabs => _page is null
        ? []
        : ImportLayout
            ? [("all", "All", _page.All), ("ready", "Ready", _page.Ready), ("fix", "Need your answer", _page.NeedsFix), ("left", "Skipped", _page.LeftOut)]
            : [("all", "All", _page.All), ("fix", "Needs a fix", _page.NeedsFix), ("ready", "Ready", _page.Ready), ("left", "Left out", _page.LeftOut)];

    private string NounLower => Entity switch
    {
        "items" => "items",
        "stock" => "stock rows",
        "outstanding" => "unpaid bills",
        "ledgers" => "account balances",
        _ => "parties"
    };
    /// <summary>
    /// Ready 1 on items gives "Add 1 item"; Ready 1234 on stock gives "Add 1,234 stock rows".
    /// </summary>
    private string AddLabel => (_page?.Ready ?? 0) switch
    {
        0 => $"Add {NounLower}",
        1 => $"Add 1 {(Entity == "items" ? "item" : Entity == "outstanding" ? "unpaid bill" : NounLower)}",
        var n => $"Add {N(n)} {NounLower}",
    };
    private string AddHint => _page is null ? "" :
        _page.NeedsFix > 0 ? $"Answer the {N(_page.NeedsFix)} {(_page.NeedsFix == 1 ? "row" : "rows")} marked, or skip {(_page.NeedsFix == 1 ? "it" : "them")}" :
        _page.LeftOut > 0 ? $"{N(_page.LeftOut)} skipped {(_page.LeftOut == 1 ? "row is" : "rows are")} not added" : "Every row is ready";
    /// <summary>
    /// Page index 1 of 120 rows reads "Showing 51–100 of 120"; on page index 2, Math.Min caps the
    /// end at 120.
    /// </summary>
    private string ShowingText => _page is null || _page.Total == 0 ? "" :
        $"Showing {N(_pageIndex * PageSize + 1)}–{N(Math.Min(_page.Total, (_pageIndex + 1) * PageSize))} of {N(_page.Total)}" + (_show == "fix" ? " that need a fix" : "");
    private string Noun => Entity switch
    {
        "items" => "Items",
        "stock" => "Opening stock",
        "outstanding" => "Unpaid bills",
        "ledgers" => "Account balances",
        _ => "Customers & suppliers"
    };
    // The question panel: on the import layout, the largest group of rows that share one problem.
    private CloudImportIssueGroup? Question => ImportLayout
        ? _summary.IssueGroups
            .Where(g => g.Count > 1)
            .OrderByDescending(g => g.Count)
            .ThenBy(g => g.Field)
            .FirstOrDefault()
        : null;

    /// <summary>
    /// If the question has changed since the last untick, the old row numbers are dropped before
    /// this one is recorded.
    /// </summary>
    private void Untick(int row, bool untick)
    {
        var key = Question is { } q ? GroupKey(q) : null;
        if (key != _untickFor)
        {
            _untick.Clear();
            _untickFor = key;
        }
        if (untick) _untick.Add(row); else _untick.Remove(row);
    }

    /// <summary>
    /// Rows of the group that still take the group's answer.
    /// </summary>
    private IReadOnlyList<int> Ticked(CloudImportIssueGroup q) => [.. q.Rows.Where(r => !_untick.Contains(r))];

    /// <summary>
    /// Blank answers and groups with every row unticked do nothing. After success the rows are
    /// highlighted, the typed text is dropped and the unticked rows are marked as answered by the
    /// user.
    /// </summary>
    private async Task AnswerQuestion(CloudImportIssueGroup q, string value)
    {
        value = value.Trim();
        if (value.Length == 0) return;
        var rows = Ticked(q);
        if (rows.Count == 0) return;
        // With nothing unticked, one FixMatching by field and original value lets the server fix
        // every matching row; otherwise only the ticked rows get explicit cell edits, so unticked
        // rows keep their values.
        var edits = _untick.Count == 0
            ? new CloudImportSave(Review.SessionToken, [], [])
            : new CloudImportSave(Review.SessionToken, rows.Select(r => new CloudImportCellEdit(r, q.Field, value)).ToArray(), []);
        edits = _untick.Count == 0
            ? edits with
            {
                FixMatching = [new CloudImportMatchingFix(q.Field, q.Value, value)]
            }
            : edits;
        if (!await Preview(edits)) return;
        foreach (var r in rows) _changedCells.Add((r, q.Field));
        _groupValues.Remove(GroupKey(q));
        KeepUnticked(q);
    }

    private async Task SkipQuestion(CloudImportIssueGroup q)
    {
        // The same split as AnswerQuestion: the whole group by its key, or just the ticked rows in
        // the row list that SkipRow and LeaveOut also fill.
        var edits = _untick.Count == 0
            ? new CloudImportSave(Review.SessionToken, [], [])
            {
                SkipGroups = [new CloudImportIssueGroupKey(q.Field, q.Value)]
            }
            : new CloudImportSave(Review.SessionToken, [], [.. Ticked(q)]);
        if (!await Preview(edits)) return;
        KeepUnticked(q);
    }

    /// <summary>The unticked rows keep their own answer once Preview confirms, so the Status column reads
    /// "Your answer" on them.</summary>
    private void KeepUnticked(CloudImportIssueGroup q)
    {
        foreach (var r in _untick) _ownAnswer.Add((r, q.Field));
        // Resetting _untickFor as well lets the next question start with an empty set.
        _untick.Clear();
        _untickFor = null;
    }

    /// <summary>
    /// The flag must be set before Preview, because Preview reads it into UseMrpForZeroPrice; it is
    /// restored if the preview fails.
    /// </summary>
    private async Task UseMrpForAll()
    {
        var before = _useMrp;
        _useMrp = true;
        if (!await Preview(new CloudImportSave(Review.SessionToken, [], []))) _useMrp = before;
    }

    private async Task QuestionKey(KeyboardEventArgs e, CloudImportIssueGroup q)
    {
        // Enter answers only when something has been typed for this group.
        if (e.Key == "Enter" && _groupValues.TryGetValue(GroupKey(q), out var value)) await AnswerQuestion(q, value);
    }
    /// <summary>
    /// Field "item.unit" with an empty value gives "item.unit|".
    /// </summary>
    private static string GroupKey(CloudImportIssueGroup group) => group.Field + "|" + group.Value;
    /// <summary>
    /// The first column (the name, when mapped) always stays; any other column is hidden when the
    /// page reports it empty.
    /// </summary>
    private List<string> Visible => [.. _columns.Where((c, i) => i == 0 || !(_page?.EmptyFields.Contains(c) ?? false))];

    protected override async Task OnInitializedAsync()
    {
        _summary = Review.Summary;
        _useMrp = UseMrp;
        _field = StartField;
        // The import layout always opens on "all"; the review layout opens on "fix" unless no row
        // needs attention.
        _show = ImportLayout || _summary.TotalAttentionRows == 0 ? "all" : "fix";
        var types = _summary.Columns.Where(c => c.Target is not null).Select(c => c.Target).Distinct().ToList()!;
        var name = types.FirstOrDefault(t => t is "item.name" or "party.name" or "ledger.name");
        // Distinct mapped targets with the name target moved first; for example ["item.unit",
        // "item.name"] becomes ["item.name", "item.unit"].
        _columns = name is null ? types! : [name, .. types.Where(t => t != name)];
        await Load();
    }

    private async Task Load()
    {
        var result = await Import.RowsAsync(new ImportRowQuery(Review.SessionToken, _show, _field, _search, _pageIndex, PageSize));
        // On failure the previous page stays on screen with the error above it.
        if (!result.Success || result.Value is null) { _error = result.Error; return; }
        _page = result.Value;
        _error = null;
        // removing several rows with the same problem can leave the user on an empty later page
        if (_page.Total == 0 && _pageIndex > 0) { _pageIndex = 0; await Load(); }
    }

    private async Task Show(string key)
    {
        // The field filter, page, strip, menu and selection all belong to the old tab, so they are
        // reset.
        _show = key;
        _field = null;
        _pageIndex = 0;
        _strip = null;
        _menu = null;
        ClearSelection();
        await Load();
    }

    private async Task Field(string field)
    {
        // Clicking the active chip again clears the filter.
        _field = _field == field ? null : field;
        _pageIndex = 0;
        _strip = null;
        ClearSelection();
        await Load();
    }

    private async Task Go(int page)
    {
        // Only the lower bound is clamped here; the Next button's disabled check keeps the upper
        // bound in range.
        _pageIndex = Math.Max(0, page);
        _strip = null;
        await Load();
    }

    private async Task Searched(ChangeEventArgs e)
    {
        _search = e.Value?.ToString();
        _typing?.Cancel();
        var pending = _typing = new CancellationTokenSource();
        // Typing "abc" quickly cancels the delays for "a" and "ab", so only "abc" loads, 250 ms
        // after the last key.
        try { await Task.Delay(250, pending.Token); } catch (TaskCanceledException) { return; }
        _pageIndex = 0;
        await Load();
    }

    // Every change below rewrites the batch and Summary reports rows that are still wrong, so the header's
    // counts follow each fix.
    private async Task<bool> Preview(CloudImportSave save)
    {
        _busy = true; _error = null;
        try
        {
            // Every save goes through here, so the MRP and AI confirmation flags always ride along
            // with the edits, and nothing is committed.
            var result = await Import.SaveAsync(save with
            {
                PreviewOnly = true,
                UseMrpForZeroPrice = _useMrp,
                ConfirmedAiMatches = AiConfirmed,
                ConfirmedAiPricesAndGst = AiConfirmed,
            });
            // A reply without NeedsAttention counts as a failure, and the summary is left
            // untouched.
            if (!result.Success || result.Value?.NeedsAttention is not { } summary) { _error = result.Error; return false; }
            _summary = _changed = summary;
            await Load();
            return true;
        }
        catch (Exception ex) { _error = UiErrorReporter.Report(ex, "Could not change these rows"); return false; }
        finally { _busy = false; }
    }

    private async Task Change(int row, string field, string original, string value)
    {
        value = value.Trim();
        // Values differing only by surrounding spaces send nothing.
        if (value == original) return;
        // Capture the groups BEFORE the fix: a fully answered group disappears from the new summary.
        var groups = _summary.IssueGroups;
        if (!await Preview(new CloudImportSave(Review.SessionToken, [new CloudImportCellEdit(row, field, value)], [])))
            return;
        _changedCells.Add((row, field));
        // The group must contain this row and match its original value, ignoring case.
        var group = groups.FirstOrDefault(g => g.Field == field && g.Rows.Contains(row) && g.Value.Equals(original, StringComparison.OrdinalIgnoreCase));
        // A group of 8 gives Others 7, shown as "7 more rows have…" with "Apply to all 8";
        // free-text fields never get a strip.
        _strip = group is not null && group.Count > 1 && Similar(field, original) ? new Strip(row, field, original, value, group.Count - 1, group.Rows) : null;
        _revealStrip = _strip is not null;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_revealStrip) return;
        // Cleared before the call, so the scroll runs once per strip.
        _revealStrip = false;
        await JS.InvokeVoidAsync("eval", "document.querySelector('.mr-strip')?.scrollIntoView({ block: 'nearest', behavior: 'smooth' })");
    }

    private async Task ApplySimilar()
    {
        // Copied to a local because "Only this row" or Escape may clear _strip while the preview
        // is awaited.
        var strip = _strip;
        if (strip is null) return;
        if (await Preview(new CloudImportSave(Review.SessionToken, [], [])
            { FixMatching = [new CloudImportMatchingFix(strip.Field, strip.Original, strip.Value)] }))
        {
            // strip.Rows was captured before the edit and is used only for highlighting; the
            // server picks the rows by the matching value.
            foreach (var r in strip.Rows) _changedCells.Add((r, strip.Field));
            _strip = null;
        }
    }

    // An answer for a whole group: a file that is nearly clean gets its remaining problems fixed here instead of
    // going back to the mapping.
    private async Task AnswerGroup(CloudImportIssueGroup group, string value)
    {
        value = value.Trim();
        if (value.Length == 0) return;
        if (await Preview(new CloudImportSave(Review.SessionToken, [], [])
            { FixMatching = [new CloudImportMatchingFix(group.Field, group.Value, value)] }))
        {
            foreach (var r in group.Rows) _changedCells.Add((r, group.Field));
            _groupValues.Remove(GroupKey(group));
        }
    }

    /// <summary>
    /// Skips every row of the group by its field and value key.
    /// </summary>
    private Task LeaveGroupOut(CloudImportIssueGroup group) =>
        Preview(new CloudImportSave(Review.SessionToken, [], [])
        {
            SkipGroups = [new CloudImportIssueGroupKey(group.Field, group.Value)]
        });

    private async Task SetAll(string field, string value)
    {
        // At most 10,000 rows go in one save, and only those rows are highlighted.
        var rows = _selected.Take(10000).Select(r => new CloudImportCellEdit(r, field, value)).ToArray();
        if (await Preview(new CloudImportSave(Review.SessionToken, rows, [])))
        {
            foreach (var r in rows) _changedCells.Add((r.Row, field));
            ClearSelection();
            _menu = null;
        }
    }

    private async Task LeaveOut()
    {
        if (await Preview(new CloudImportSave(Review.SessionToken, [], [.. _selected]))) ClearSelection();
    }

    private async Task BringBack()
    {
        // IncludeRows returns left-out rows to the import.
        if (await Preview(new CloudImportSave(Review.SessionToken, [], [])
            { IncludeRows = [.. _selected] })) ClearSelection();
    }

    private async Task ToggleMrp(ChangeEventArgs e)
    {
        var before = _useMrp;
        // Same pattern as UseMrpForAll: set first, roll back if the preview fails.
        _useMrp = e.Value is true;
        if (!await Preview(new CloudImportSave(Review.SessionToken, [], []))) _useMrp = before;
    }

    /// <summary>
    /// False on an empty page, so the header checkbox is never ticked with nothing to select.
    /// </summary>
    private bool PageAllSelected => _page is { Rows.Count: > 0 } && _page.Rows.All(r => _selected.Contains(r.SourceRow));
    /// <summary>
    /// Unticking any row withdraws "every row selected", so the "Select all" offer returns.
    /// </summary>
    private void Toggle(int row, bool on) { if (on) _selected.Add(row); else { _selected.Remove(row); _allSelected = false; } }
    private void TogglePage(ChangeEventArgs e)
    {
        if (_page is null) return;
        if (e.Value is true) _selected.UnionWith(_page.Rows.Select(r => r.SourceRow));
        else { _selected.ExceptWith(_page.Rows.Select(r => r.SourceRow)); _allSelected = false; }
    }
    private async Task SelectEvery()
    {
        // RowNumbersOnly returns the numbers for the whole current filter, not just one page.
        var result = await Import.RowsAsync(new ImportRowQuery(Review.SessionToken, _show, _field, _search, 0, PageSize) { RowNumbersOnly = true });
        if (!result.Success || result.Value is null) { _error = result.Error; return; }
        _selected.UnionWith(result.Value.RowNumbers);
        _allSelected = true;
    }
    /// <summary>
    /// Also closes the GST or unit menu, which only exists while rows are selected.
    /// </summary>
    private void ClearSelection() { _selected.Clear(); _allSelected = false; _menu = null; }

    private async Task Key(KeyboardEventArgs e)
    {
        // Escape only dismisses the strip; it does nothing else here.
        if (e.Key == "F8") await NextProblem();
        else if (e.Key == "Escape" && _strip is not null) _strip = null;
    }

    /// <summary>
    /// indexOf gives -1 when focus is outside the bad cells, so the first one is chosen; past the
    /// last one it returns false.
    /// </summary>
    private const string NextProblemScript = "(() => { const xs = [...document.querySelectorAll('input.mr-bad')]; const next = xs[xs.indexOf(document.activeElement) + 1]; if (!next) return false; next.focus(); next.select(); next.scrollIntoView({ block: 'center', behavior: 'smooth' }); return true; })()";

    private async Task NextProblem()
    {
        if (_show != "fix") await Show("fix");
        // Switches to the fix tab first; moves to the next page only when this page has no further
        // bad cell and more rows exist.
        if (!await JS.InvokeAsync<bool>("eval", NextProblemScript) && _page is not null && (_pageIndex + 1) * PageSize < _page.Total)
        {
            await Go(_pageIndex + 1);
            // The render is forced and yielded to so the new page's inputs exist before focus is
            // set.
            StateHasChanged();
            await Task.Yield();
            await JS.InvokeVoidAsync("eval", "document.querySelector('input.mr-bad')?.focus()");
        }
    }

    /// <summary>
    /// _changed is null when no preview succeeded.
    /// </summary>
    private Task Done() => OnDone.InvokeAsync((_changed, _useMrp));
    private Task Add() => OnAdd.InvokeAsync((_changed, _useMrp));
    private Task Back() => OnBack.InvokeAsync();

    /// <summary>
    /// Single-row versions of LeaveOut and BringBack, used by the Act column.
    /// </summary>
    private async Task SkipRow(int row) => await Preview(new CloudImportSave(Review.SessionToken, [], [row]));
    private async Task BringBackRow(int row) => await Preview(new CloudImportSave(Review.SessionToken, [], []) { IncludeRows = [row] });

    /// <summary>(label, tone) for the Status column. "Your answer" marks a row the user answered herself, in the
    /// Question panel or in the column, next to rows that still lack that answer.</summary>
    private (string Label, string Tone) Status(ImportGridRow row, bool inQuestion) => (row.LeftOut, row.Issues.Count, inQuestion && _untick.Contains(row.SourceRow)) switch
    {
        (true, _, _) => ("Skipped", "sk"),
        (false, 0, _) => ("Ready", "ok"),
        (_, _, true) => ("Your answer", "w"),
        _ when _ownAnswer.Contains((row.SourceRow, row.Issues[0].Field)) => ("Your answer", "w"),
        _ => (row.Values.GetValueOrDefault(row.Issues[0].Field, "").Trim().Length == 0
            ? "Needs " + Lower(FieldName(row.Issues[0].Field)) : "Check " + Lower(FieldName(row.Issues[0].Field)), "w")
    };

    /// <summary>The field name goes mid-sentence, so it starts lower-case; a label whose second letter is
    /// upper-case (an acronym such as "GST rate") keeps its form.</summary>
    private static string Lower(string label) =>
        label.Length > 1 && char.IsUpper(label[1]) ? label : char.ToLowerInvariant(label[0]) + label[1..];

    private static string FieldName(string field) => ImportFieldNames.Label(field);
    /// <summary>
    /// GST split values stored as "a|b" are shown as "a + b".
    /// </summary>
    private static string Shown(string field, string value) =>
        field == "item.gstRate" && value.Contains('|') ? value.Replace("|", " + ") : value;
    private static string N(int value) => value.ToString("N0", India);
    /// <summary>GST values and unit codes have a closed list; free text fields like item.name do not, so "set to"
    /// buttons must never appear there (and a mis-set match key could over-match the whole batch).</summary>
    private static bool Similar(string field, string original) => field is "item.gstRate" or "item.unit" ||
        (original.Length > 0 && field is "item.sellingPrice" or "item.purchasePrice" or "item.mrp" or "item.stock"
            or "party.type" or "opening.type" or "ledger.type");
    /// <summary>
    /// These columns are right-aligned, both as text and in the editors.
    /// </summary>
    private static bool Numeric(string field) => field is "item.sellingPrice" or "item.reorderLevel" or "item.purchasePrice" or "item.mrp" or "item.stock"
        or "item.gstRate" or "ledger.debit" or "item.batchMrp" or "ledger.amount" or "ledger.credit" or "opening.amount"
        or "item.sourceSgst" or "item.sourceCgst" or "item.stockValue";
    // Phrasing per field instead of a generic "the same X".
    private static string SimilarText(Strip s) => s.Field switch
    {
        "item.gstRate" when s.Original.Contains('|') => $"SGST {s.Original.Split('|')[0]} + CGST {s.Original.Split('|')[1]}.",
        "item.gstRate" => $"the same GST problem ({s.Original}).",
        "item.unit" when s.Original.Length == 0 => "no unit.",
        _ => $"“{s.Original}” here.",
    };

    /// <summary>
    /// Others excludes the edited row; Rows lists the whole group before the edit.
    /// </summary>
    private sealed record Strip(int Row, string Field, string Original, string Value, int Others, IReadOnlyList<int> Rows);
}
