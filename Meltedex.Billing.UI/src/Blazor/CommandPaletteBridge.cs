/*
 * Passes the operator's command palette choice from the palette page back to the host as a string
 * key, with any extra data left on properties the host reads when the key arrives. Each overload
 * stores its data before raising Selected, so a handler can read it inside the event.
 */
namespace Meltedex.Billing.UI.Blazor;

/// <summary>
/// One-shot bridge for the command palette SPA: the host sets <see cref="Selected"/> before navigating,
/// the mounted SPA invokes it when the operator picks an action — same pattern as
/// <see cref="LoginBridge"/>.
/// </summary>
public sealed class CommandPaletteBridge
{
    public event Action<string>? Selected;
    public event Action? Cancelled;

    /// <summary>The target of the last SEARCH hit (document, party, item, month) — read by the host
    /// when it routes an <c>open-*</c> selection, and carried through the restart of an
    /// unsaved-tab ask. Recent picks are like for like and carry nothing here.</summary>
    public Services.DocumentTarget? SelectedDocument { get; private set; }

    /// <summary>The tour the coach panel should start once its stored position is loaded — set
    /// (with the <c>coach</c> key) from the palette's "Take a guided tour" row.</summary>
    public string? SelectedTourId { get; private set; }

    /// <summary>A guided stock update — the palette's "Stock update guide&hellip;" rows carry the
    /// computed plan, the host opens the stock page's Open new&hellip; cards already parked on its
    /// mode, and runs the assistant right after that page's first poll. <c>coach</c> + the tour id
    /// is taken for the tour it names; this is the one <c>plan</c>-shaped pick.</summary>
    public Services.StockUpdateGuidePlan? SelectedStockGuide { get; private set; }

    /// <summary>
    /// Leaves SelectedDocument, SelectedTourId and SelectedStockGuide as they were, so after a
    /// plain key they may still hold an earlier pick.
    /// </summary>
    public void Select(string key) => Selected?.Invoke(key);

    public void Select(string key, Services.DocumentTarget target)
    {
        SelectedDocument = target;
        Selected?.Invoke(key);
    }

    /// <summary>
    /// Uses the fixed key "coach", so the host routes every tour pick one way and takes the tour id
    /// from SelectedTourId.
    /// </summary>
    public void SelectTour(string tourId)
    {
        SelectedTourId = tourId;
        Selected?.Invoke("coach");
    }

    /// <summary>
    /// Uses the fixed key "stock-guide", with the plan stored first for the handler to read.
    /// </summary>
    public void SelectStockGuide(Services.StockUpdateGuidePlan plan)
    {
        SelectedStockGuide = plan;
        Selected?.Invoke("stock-guide");
    }

    public void Cancel() => Cancelled?.Invoke();
}
