/*
 * Lets the operator choose one of the given batch rows, set a new expiry date, a reason and a
 * pack-checked flag, then sends these with the source screen to the batch service. The selected
 * batch id drives Current, which falls back to the first row, and each pick reloads the date from
 * that row. A thrown exception or a failed result sets the error message, and success raises
 * OnCorrected with the row.
 */
using Microsoft.AspNetCore.Components;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Blazor;

// The fix-in-place expiry picker, shown as a dialog over the page that asked.
public partial class ExpiryFixDialog : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<ExpiredBatchOnBill> Rows { get; set; } = Array.Empty<ExpiredBatchOnBill>();

    [Parameter, EditorRequired] public string SourceScreen { get; set; } = "";
    [Parameter] public string ReasonPlaceholder { get; set; } = "e.g. typed 26 instead of 27";
    [Parameter] public RenderFragment? Lead { get; set; }
    [Parameter] public RenderFragment? LeadHint { get; set; }

    [Parameter] public EventCallback<ExpiredBatchOnBill> OnCorrected { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    [Inject] private BatchService Batches { get; set; } = default!;

    private int _batchId;
    private DateTime _date = DateTime.Today;
    private string _reason = "";
    private bool _checked;
    private string? _error;

    /// <summary>
    /// An id of 0, or one not found in Rows, resolves to the first row, so Current is null only
    /// when Rows is empty.
    /// </summary>
    private ExpiredBatchOnBill? Current => Rows.FirstOrDefault(b => b.BatchId == _batchId) ?? Rows.FirstOrDefault();
    private static string Shown(DateTime? d) => d?.ToString("dd-MM-yyyy") ?? "—";

    protected override void OnInitialized()
    {
        Pick(Rows.FirstOrDefault()?.BatchId.ToString());
    }

    private void Pick(string? id)
    {
        // An id that will not parse becomes 0, which Current then treats as the first row.
        _batchId = int.TryParse(id, out var parsed) ? parsed : 0;
        _date = Current?.Expiry ?? DateTime.Today;
    }

    private async Task Save()
    {
        // With no rows, Save returns at once and sets no error.
        if (Current is not { } row) return;
        Result result;
        try
        {
            result = Batches.CorrectExpiry(row.BatchId, _date, _reason, _checked, SourceScreen);
        }
        catch (Exception ex)
        {
            _error = Meltedex.Billing.UI.Common.UiErrorReporter.Report(ex, "Could not change the expiry");
            return;
        }
        // The host is told only after the service reports success, and a failed result keeps the
        // dialog open showing its message.
        if (!result.Success) { _error = result.Error; return; }
        await OnCorrected.InvokeAsync(row);
    }

    private Task Cancel() => OnCancel.InvokeAsync();
}
