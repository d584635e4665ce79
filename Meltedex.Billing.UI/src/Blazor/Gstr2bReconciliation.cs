/*
 * Runs a purchase reconciliation screen. The user picks a regular-scheme GSTIN and a yyyy-MM
 * return month, and Load fetches the latest report for them. Load then copies each portal row's
 * saved resolution and note into editable dictionaries keyed by portal document id. Import gets a
 * JSON path from the host, imports it, and switches the period and GSTIN to the file's own before
 * reloading. Edits stay local until SaveDecision sends one row to the service and reloads, which
 * drops any other unsaved edits. Static helpers turn statuses, document kinds, differences and
 * amounts into display text and CSS classes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

public partial class Gstr2bReconciliation : ComponentBase
{
    [Parameter, EditorRequired] public BlazorHostBridge Host { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppSession Session { get; set; } = default!;
    [Inject] private Gstr2bReconciliationService Reconciliation { get; set; } = default!;

    private string _period = LastCompletedMonth;
    private Gstr2bReconciliationReport? _report;
    /// <summary>
    /// Keyed by portal document id. Rows without one never get an entry, so Decision returns the
    /// enum's default for them.
    /// </summary>
    private readonly Dictionary<int, Gstr2bResolution> _decisions = [];
    private readonly Dictionary<int, string> _notes = [];
    private string? _error;
    private string? _message;
    private bool _busy;
    private string? _gstin;

    /// <summary>
    /// Recomputed from the session on every access: empty when no company is open, otherwise only
    /// the company's regular-scheme GSTINs.
    /// </summary>
    private IReadOnlyList<string> Registrations
    {
        get
        {
            var company = Session.CurrentCompany;
            return company is null
                ? []
                : GstFilingIdentity.Choices(company).Where(x => x.Scheme == GstScheme.Regular)
                    .Select(x => x.Gstin).ToList();
        }
    }
    private bool IsAvailable => Registrations.Count > 0;
    private void RegistrationChanged(ChangeEventArgs e)
    {
        // A null selection stores null, and Load passes that unchanged to the service.
        _gstin = e.Value?.ToString();
        Load();
    }
    private static string LastCompletedMonth
    {
        get
        {
            // The month is stepped back first and only year and month are kept. For example, 31
            // March minus one month clamps to the end of February, which gives the February
            // period.
            DateTime last = DateTime.Today.AddMonths(-1);
            return new DateTime(last.Year, last.Month, 1)
                .ToString("yyyy-MM", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The month name uses the current culture because none is passed. Text that does not parse as
    /// yyyy-MM is shown as typed.
    /// </summary>
    private string PeriodLabel => DateTime.TryParseExact(_period, "yyyy-MM",
        CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
        ? value.ToString("MMMM yyyy")
        : _period;

    protected override void OnInitialized()
    {
        // The first registration is chosen before the availability check, so _gstin stays null
        // when the company has none and nothing is loaded.
        _gstin = Registrations.FirstOrDefault();
        if (IsAvailable)
            Load();
    }

    private void PeriodChanged(ChangeEventArgs e)
    {
        // A null value keeps the old period. An empty string replaces it, and Load then reports an
        // invalid month.
        _period = e.Value?.ToString() ?? _period;
        Load();
    }

    private void Load()
    {
        _error = null;
        _message = null;
        // Edits are cleared before validation, so an invalid month never leaves stale decisions
        // from the previous report.
        _decisions.Clear();
        _notes.Clear();
        // This parse only validates the text and its result is discarded; only the exact yyyy-MM
        // form passes.
        if (!DateTime.TryParseExact(_period, "yyyy-MM", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _))
        {
            _report = null;
            _error = "Choose a valid return month.";
            return;
        }
        try
        {
            _report = Reconciliation.Latest(_period, _gstin);
        }
        catch (FormatException ex) { _report = null; _error = ex.Message; }
        catch (InvalidOperationException ex) { _report = null; _error = ex.Message; }
        if (_report is null)
            return;
        foreach (Gstr2bReconciliationRow row in _report.Rows.Where(static x => x.PortalDocumentId is not null))
        {
            // If two rows share a portal document id, the later row's resolution and note
            // overwrite the earlier one's.
            int key = row.PortalDocumentId!.Value;
            _decisions[key] = row.Resolution;
            _notes[key] = row.ResolutionNote ?? string.Empty;
        }
    }
    private async Task Import()
    {
        _error = null;
        _message = null;
        // A missing picker delegate or a blank path returns quietly, before the busy flag is set.
        string? path = Host.PickGstr2bJson?.Invoke();
        if (string.IsNullOrWhiteSpace(path))
            return;
        _busy = true;
        // Yielding hands control back to the renderer, so the busy state can be drawn before the
        // import runs on this thread.
        await Task.Yield();
        try
        {
        Result<Gstr2bImportResult> result = Reconciliation.ImportFile(path);
        if (!result.Success) { _error = result.Error; return; }
        // Switching to the file's own period and GSTIN makes Load show the report just imported
        // rather than the previous selection.
        _period = result.Value!.ReturnPeriod;
        _gstin = result.Value.RecipientGstin;
        Load();
        // The message is set after Load because Load clears _message.
        _message = result.Value.Duplicate
            ? "This exact portal file was already imported; the existing review is shown."
            : $"Imported {result.Value.DocumentCount} supported document(s): " +
              $"{result.Value.Exact} exact, {result.Value.Partial} partial, {result.Value.PortalOnly} portal-only.";
        }
        finally { _busy = false; }
    }
    private Gstr2bResolution Decision(int key) => _decisions.GetValueOrDefault(key);
    private string Note(int key) => _notes.GetValueOrDefault(key, string.Empty);
    private void ChangeDecision(int key, ChangeEventArgs e)
    {
        // A value that does not parse as a resolution name stores the enum's default instead.
        _decisions[key] = Enum.TryParse(e.Value?.ToString(), out Gstr2bResolution value)
            ? value : default;
    }
    private void SaveDecision(Gstr2bReconciliationRow row, int key)
    {
        _error = null;
        _message = null;
        // Sends the locally edited decision and note for this one row. The null-forgiving access
        // requires a row that has a portal document id.
        var result = Reconciliation.Resolve(row.PortalDocumentId!.Value, row.PurchaseInvoiceId, Decision(key), Note(key));
        if (!result.Success) { _error = result.Error; return; }
        // Reloading replaces every row's local edits with the saved state, so unsaved changes on
        // other rows are lost.
        Load();
        _message = "Decision saved for " + row.DocumentNumber + ". No accounting or stock entry was changed.";
    }
    private async Task OnKey(KeyboardEventArgs e)
    {
        if (e.CtrlKey && e.Key.Equals("i", StringComparison.OrdinalIgnoreCase))
            await Import();
    }
    /// <summary>
    /// A missing amount shows a dash rather than ₹0.00. The N2 grouping follows the current
    /// culture.
    /// </summary>
    private static string MoneyOrDash(decimal value, bool exists)
        => exists ? $"₹{value:N2}" : "—";
    /// <summary>
    /// A null availability flag reads as "Not stated", distinct from an explicit false.
    /// </summary>
    private static string ItcLabel(Gstr2bReconciliationRow row)
        => row.PortalItcAvailable switch { true => "Available", false => "Not available", _ => "Not stated" };
    /// <summary>
    /// Statuses not listed here fall back to the enum member's name.
    /// </summary>
    private static string StatusLabel(Gstr2bMatchStatus status) => status switch
    {
        Gstr2bMatchStatus.Exact => "Exact match",
        Gstr2bMatchStatus.DirectoryMatch => "Partial match",
        Gstr2bMatchStatus.NoBookMatch => "Portal only",
        Gstr2bMatchStatus.BooksOnly => "Books only",
        Gstr2bMatchStatus.Ambiguous => "Multiple possible matches",
        Gstr2bMatchStatus.Confirmed => "Confirmed",
        Gstr2bMatchStatus.Ignored => "Ignored",
        _ => status.ToString(),
    };
    private static string DocumentKindLabel(Gstr2bDocumentKind kind) => kind switch
    {
        Gstr2bDocumentKind.Invoice => "Invoice",
        Gstr2bDocumentKind.CreditNote => "Credit note",
        Gstr2bDocumentKind.DebitNote => "Debit note",
        _ => "Other document",
    };
    /// <summary>
    /// Statuses not listed here get no row class.
    /// </summary>
    private static string StatusClass(Gstr2bMatchStatus status) => status switch
    {
        Gstr2bMatchStatus.Exact => "row-exact",
        Gstr2bMatchStatus.Confirmed => "row-confirmed",
        Gstr2bMatchStatus.DirectoryMatch => "row-partial",
        Gstr2bMatchStatus.Ambiguous => "row-ambiguous",
        Gstr2bMatchStatus.NoBookMatch => "row-portal",
        Gstr2bMatchStatus.BooksOnly => "row-books",
        Gstr2bMatchStatus.Ignored => "row-ignored",
        _ => string.Empty,
    };
    private static string DifferenceLabel(Gstr2bDifference differences)
    {
        // Lists each set flag except None in ascending value order, so Date combined with Tax
        // gives "Differs: date, total tax".
        IEnumerable<string> labels = Enum.GetValues<Gstr2bDifference>()
            .Where(x => x != Gstr2bDifference.None && differences.HasFlag(x))
            .Select(x => x switch
            {
                Gstr2bDifference.DocumentNumber => "document number",
                Gstr2bDifference.DocumentDate => "date",
                Gstr2bDifference.InvoiceValue => "invoice value",
                Gstr2bDifference.TaxableValue => "taxable value",
                Gstr2bDifference.TaxAmount => "total tax",
                Gstr2bDifference.TaxRateOrHead => "tax split",
                Gstr2bDifference.ItcAvailability => "ITC eligibility",
                _ => x.ToString(),
            });
        return "Differs: " + string.Join(", ", labels);
    }
    private async Task ToggleTheme() => await JS.InvokeVoidAsync("dalrovioToggleTheme");
}
