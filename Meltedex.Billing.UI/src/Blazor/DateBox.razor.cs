using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// A date box that accepts a date in any of the ways <see cref="DateText"/> reads one. Text it
/// cannot read is reported below the box while the date already held is kept.
///
/// A button opens the browser's own calendar.
///
/// It holds the date it is given and no other state: the text shown and the ISO value published
/// are computed from <see cref="Value"/>, and nothing changes until it is published back through
/// <see cref="OnChange"/>.
/// </summary>
public partial class DateBox : ComponentBase
{
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<ChangeEventArgs> OnChange { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool Optional { get; set; }
    /// <summary>The earliest date the calendar offers.</summary>
    [Parameter] public string? Min { get; set; }
    /// <summary>The latest date the calendar offers.</summary>
    [Parameter] public string? Max { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object>? OtherAttributes { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = default!;

    private ElementReference _box;
    private string _badText = "";

    /// <summary>True while the text last typed could not be read as a date.</summary>
    private bool _bad;

    private DateTime? Date
    {
        get => DateText.TryRead(Value, out var d) ? d : null;
    }

    /// <summary>What the box shows, blank when there is no date.</summary>
    private string Shown => Date is { } d ? DateText.Show(d) : "";

    /// <summary>What the calendar shows, and what it publishes.</summary>
    private string Iso => Date is { } d ? DateText.Iso(d) : "";

    private async Task TextChanged(ChangeEventArgs e)
    {
        var text = e.Value?.ToString()?.Trim() ?? "";
        if (text.Length == 0 && Optional)
        {
            _bad = false;
            await OnChange.InvokeAsync(new ChangeEventArgs { Value = "" });
            return;
        }

        if (DateText.TryRead(text, out var date))
        {
            _bad = false;
            await OnChange.InvokeAsync(new ChangeEventArgs { Value = DateText.Iso(date) });
            // Back to the form the date is shown in.
            await JS.InvokeVoidAsync("dalrovioSetValue", _box, DateText.Show(date));
            return;
        }

        // The text is not a date; it is kept for the message and the box goes back to the
        // date already held.
        _bad = text.Length > 0;
        _badText = text;
        await JS.InvokeVoidAsync("dalrovioSetValue", _box, Shown);
    }

    private async Task NativeChanged(ChangeEventArgs e)
    {
        var text = e.Value?.ToString() ?? "";
        if (text.Length == 0)
        {
            if (Optional)
            {
                _bad = false;
                await OnChange.InvokeAsync(new ChangeEventArgs { Value = "" });
            }
            return;
        }

        if (!DateText.TryRead(text, out var date)) return;
        _bad = false;
        await OnChange.InvokeAsync(new ChangeEventArgs { Value = DateText.Iso(date) });
        await JS.InvokeVoidAsync("dalrovioSetValue", _box, DateText.Show(date));
    }
}
