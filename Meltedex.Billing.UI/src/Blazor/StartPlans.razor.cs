/*
 * Code-behind for the plan-choice screen, which reads and changes a StartPlansModel passed in as a
 * parameter. Two things redraw the component: the model's Changed event, and a repeating timer
 * that advances the AI demo. Both go through InvokeAsync, because the timer callback runs on a
 * thread-pool thread. Keys and toggles write back to the model, and Escape ends the screen through
 * Model.Finish. Dispose undoes the subscription and stops the timer.
 */
using Microsoft.AspNetCore.Components;
using Meltedex.Billing.UI.Forms;

namespace Meltedex.Billing.UI.Blazor;

public partial class StartPlans : IDisposable
{
    // Demo chat shown inside the AI switch: who speaks, then the markup of the bubble.
    private static readonly (string Bubble, string Text)[][] Demo = new[]
    {
        new (string, string)[] { ("me", "Is mahine kitna profit hua?"),
                                 ("ai", "Profit this month: <strong>₹48,250</strong>, 12% more than last month.") },
        new (string, string)[] { ("me", "📷 Photo of a supplier’s bill"),
                                 ("ai", "Read <strong>14 items</strong> with rates and GST. Check and save.") },
    };

    private Microsoft.AspNetCore.Components.ElementReference _root;
    /// <summary>
    /// Counts timer ticks; it only ever increases here.
    /// </summary>
    private int _demo;
    private System.Threading.Timer? _timer;

    [Microsoft.AspNetCore.Components.Parameter]
    [Microsoft.AspNetCore.Components.EditorRequired]
    public StartPlansModel Model { get; set; } = default!;

    protected override void OnInitialized()
    {
        Model.Changed += Redraw;

        // The AI demo changes its conversation every 4.2s.
        _timer = new System.Threading.Timer(_ =>
        {
            _demo++;
            Redraw();
        }, null, 4200, 4200);
    }

    protected override async System.Threading.Tasks.Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // A failed focus call is ignored so the first render still completes.
            try { await _root.FocusAsync(); } catch (Microsoft.JSInterop.JSException) { }
        }
    }

    private void Redraw() => InvokeAsync(StateHasChanged);

    private void ToggleAi(string code)
    {
        // Remove reports whether the code was present, so a single call both detects and clears
        // it, and the set toggles.
        if (!Model.WithAi.Remove(code))
        {
            Model.WithAi.Add(code);
        }
    }

    private void AiKey(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e, string code)
    {
        // The whole row is the switch, so Space and Enter toggle it as a click does.
        if (e.Key is " " or "Enter")
        {
            ToggleAi(code);
        }
    }

    private void ToggleFeatures() => Model.AllFeatures = !Model.AllFeatures;

    /// <summary>
    /// Plans are walked from the last code to the first, and Distinct keeps first occurrences, so
    /// for codes A, B, C the rows from C come first, then new rows from B, then A.
    /// </summary>
    private IEnumerable<string> CompareRows =>
        StartPlansModel.PlanCodes.Reverse().SelectMany(code => Model.FeatureNames(code, Model.WithAi.Contains(code))).Distinct();

    // Escape closes the feature comparison when it is up; otherwise it leaves this screen.
    private void Key(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e)
    {
        // This branch is checked first, so one Escape only closes the comparison and a second one
        // exits.
        if (e.Key == "Escape" && Model.AllFeatures)
        {
            Model.AllFeatures = false;
        }
        else if (e.Key == "Escape")
        {
            Model.Finish(StartChoice.Exit);
        }
    }

    public void Dispose()
    {
        // Unsubscribing stops the model from calling Redraw on a disposed component.
        Model.Changed -= Redraw;
        _timer?.Dispose();
    }
}
