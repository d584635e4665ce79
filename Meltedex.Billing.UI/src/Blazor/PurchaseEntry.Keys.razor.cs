/*
 * Routes key presses on the purchase entry screen in a fixed priority: open dialogs first, then
 * registered shortcuts, then the focused search box, and finally the line grid. Each branch
 * returns once it has handled or swallowed a key, so lower layers never see it. Both search boxes
 * use -1 to mean no highlighted match.
 */
using Microsoft.AspNetCore.Components;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.UI.Blazor;

public partial class PurchaseEntry : ComponentBase, IDisposable
{
    private sealed record StockProjection(string Before, string After);

    private async Task OnKey(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e)
    {
        // While a serial line is open every key is swallowed, Escape included.
        if (_serialLine is not null)
            return;
        // With a bill preview open, only Escape acts and all other keys are dropped.
        if (_pendingBillPreview is not null)
        {
            if (e.Key == "Escape")
                ClosePendingBillPreview();
            return;
        }
        if (_showAddItem)
        {
            if (e.CtrlKey && e.Key.Equals("s", StringComparison.OrdinalIgnoreCase))
                SaveQuickItem();
            else if (e.Key == "Escape")
                CancelAddItem();
            return;
        }
        if (_showAddSupplier)
        {
            if (e.Key == "Enter")
                SaveNewSupplier();
            else if (e.Key == "Escape")
                CancelAddSupplier();
            return;
        }
        // Shortcuts run only when no dialog is open, and a true result stops search and grid
        // handling.
        if (await _shortcuts.HandleAsync(e))
            return;
        if (_supplierSearchFocused)
        {
            switch (e.Key)
            {
                case "ArrowDown":
                    // With no matches, Count - 1 is -1, so ArrowDown keeps the index at -1.
                    _supplierSel = Math.Min(_supplierMatches.Count - 1, _supplierSel + 1);
                    break;
                case "ArrowUp":
                    // From -1 this gives 0 even on an empty list, so Enter's bounds check is what
                    // prevents selection.
                    _supplierSel = Math.Max(0, _supplierSel - 1);
                    break;
                case "Enter":
                    if (_supplierSel >= 0 && _supplierSel < _supplierMatches.Count)
                        SelectSupplier(_supplierMatches[_supplierSel]);
                    else if (_supplierQuery.Trim().Length > 0)
                        OpenAddSupplier();
                    break;
                case "Escape":
                    // Resets the box to the chosen supplier's name, or blank when none is chosen.
                    _supplierQuery = SelectedSupplier?.Name ?? "";
                    _supplierMatches = new();
                    _supplierSel = -1;
                    break;
            }
            return;
        }
        if (_searchFocused)
        {
            switch (e.Key)
            {
                case "ArrowDown":
                    _sel = Math.Min(_matches.Count - 1, _sel + 1);
                    break;
                case "ArrowUp":
                    _sel = Math.Max(0, _sel - 1);
                    break;
                case "Enter":
                    if (_sel >= 0 && _sel < _matches.Count)
                        AddItem(_matches[_sel]);
                    else if (_search.Trim().Length > 0 && !SerialNumbers.IsLink(_search))
                        OpenAddNewItem();
                    break;
                case "Escape":
                    _search = "";
                    _matches = new();
                    _sel = -1;
                    break;
            }
            return;
        }
        // While a cell is being edited, the grid ignores arrows and Delete.
        if (_editingCell)
            return;
        switch (e.Key)
        {
            case "ArrowDown":
                // On an empty grid this sets _cur to -1.
                _cur = Math.Min(_lines.Count - 1, _cur + 1);
                Recalc();
                break;
            case "ArrowUp":
                _cur = Math.Max(0, _cur - 1);
                Recalc();
                break;
            case "Delete":
                Remove(_cur);
                break;
            // Escape acts only while a correction is open.
            case "Escape" when _correctingId.HasValue:
                await CloseCorrection();
                break;
        }
    }
}
