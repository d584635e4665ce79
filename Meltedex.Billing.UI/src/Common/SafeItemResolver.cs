/*
 * Turns typed text into one stock item. An exact barcode, code or name match is returned at once.
 * Otherwise up to eight ranked candidates go to a modal dialog, where the user must pick a row.
 * RankedCandidates ranks item names and aliases with ProductSuggestionEngine and maps each ranked
 * text back to an item. The dialog returns the item at the chosen row index.
 */
using System.Drawing;
using System.Windows.Forms;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

/// <summary>Exact barcode/code/name finds one item quietly. Approximate typing never
/// selects the nearest helpful guess; the user confirms a ranked match first.</summary>
public readonly record struct SafeItemResolution(Item? Item, bool HadSuggestions);

public static class SafeItemResolver
{
    public static SafeItemResolution Resolve(
        IWin32Window owner, IReadOnlyList<Item> items, string input)
    {
        var text = input.Trim();
        // Blank or whitespace-only input gives no item and no suggestions, and opens no dialog.
        if (text.Length == 0) return new(null, false);
        var exact = FindExact(items, text);
        if (exact is not null) return new(exact, false);

        var ranked = RankedCandidates(items, text, 8).Take(8).ToList();
        // With no candidates the result matches empty input, so HadSuggestions alone cannot tell
        // those two cases apart.
        if (ranked.Count == 0) return new(null, false);

        using var dialog = new ConfirmItemMatchDialog(text, ranked);
        // Cancel, Escape or closing the dialog gives a null Item with HadSuggestions true, which
        // tells the caller a list was shown and not used.
        return dialog.ShowDialog(owner) == DialogResult.OK
            ? new(dialog.SelectedItem, true)
            : new(null, true);
    }

    public static Item? FindExact(IReadOnlyList<Item> items, string input)
    {
        var text = input.Trim();
        // When several items share a code or name, the first in list order wins. A blank barcode
        // is never compared, so it cannot match.
        return items.FirstOrDefault(i =>
            (!string.IsNullOrWhiteSpace(i.Barcode) && i.Barcode.Equals(text, StringComparison.OrdinalIgnoreCase)) ||
            i.ItemCode.Equals(text, StringComparison.OrdinalIgnoreCase) ||
            i.ItemName.Equals(text, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<Item> RankedCandidates(IReadOnlyList<Item> items, string query, int take = 8)
    {
        // Each item adds its name and, when present, its alias, so the capacity is twice the item
        // count.
        var suggestions = new List<ProductSuggestion>(items.Count * 2);
        foreach (var item in items)
        {
            suggestions.Add(new(item.ItemName, true));
            if (!string.IsNullOrWhiteSpace(item.SearchAlias)) suggestions.Add(new(item.SearchAlias, true));
        }

        // Asks for twice as many results, because several suggestions can map to one item and are
        // dropped below.
        var ranked = ProductSuggestionEngine.Search(suggestions, query, take * 2);
        // Names or aliases that repeat, ignoring case, map to the first item in list order, so
        // later items with the same text are never offered.
        var nameOwners = items.GroupBy(i => i.ItemName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var aliasOwners = items.Where(i => !string.IsNullOrWhiteSpace(i.SearchAlias))
            .GroupBy(i => i.SearchAlias!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var output = new List<Item>();
        foreach (var suggestion in ranked)
        {
            // The name lookup runs first, so a text that is one item's name and another's alias
            // resolves to the named item. Example with take 2 and ranked texts A, A's alias, B:
            // the alias maps back to A, the Id check skips it, and the result is [A, B].
            var item = nameOwners.GetValueOrDefault(suggestion.Name)
                       ?? aliasOwners.GetValueOrDefault(suggestion.Name);
            if (item is not null && output.All(x => x.Id != item.Id)) output.Add(item);
        }
        // This can return fewer than take when the ranked texts collapse onto the same items.
        return output.Take(take).ToList();
    }
}

/// <summary>
/// Modal list of candidate items. SelectedItem is set only in Accept, and only when exactly one row
/// is selected.
/// </summary>
public sealed class ConfirmItemMatchDialog : Form
{
    readonly IReadOnlyList<Item> _items;
    readonly ListView _list = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
        Font = new("Segoe UI", 10.5f)
    };
    public Item? SelectedItem { get; private set; }

    public ConfirmItemMatchDialog(string typed, IReadOnlyList<Item> items)
    {
        _items = items;
        Text = "Check item · माल जाँचें";
        Size = new(720, 390);
        MinimumSize = new(620, 330);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        KeyPreview = true;

        var label = new Label
        {
            Dock = DockStyle.Top, Height = 70, Padding = new(14, 10, 10, 4),
            Font = new("Segoe UI", 10.5f),
            Text = $"You typed: {typed}\n{UiLocalizer.TranslateHtmlCaption("Choose only after checking stock/rate · सही माल देखकर ही चुनें", "Check item")}"
        };
        _list.Columns.Add("Item · माल", 285);
        _list.Columns.Add("Code", 105);
        _list.Columns.Add("Stock", 105);
        _list.Columns.Add("Rate · भाव", 105);
        // Rows are added in the same order as items, which lets Accept map a row index straight
        // back to an item.
        foreach (var item in items)
        {
            var row = new ListViewItem(item.ItemName);
            row.SubItems.Add(item.ItemCode);
            // Shows up to two decimals, so 12.5 shows as "12.5" and 3 shows as "3".
            row.SubItems.Add(item.CurrentStockQty.ToString("0.##"));
            row.SubItems.Add($"₹{item.SaleRate:N2}");
            _list.Items.Add(row);
        }

        var ok = UiKit.Button("✓  USE SELECTED · यही चुनें", 0, 8, 230, true, UiKit.Success);
        var cancel = UiKit.Button("CANCEL · वापस", 245, 8, 150, true);
        ok.Click += (_, _) => Accept();
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new(12, 0, 0, 0) };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        Controls.Add(_list);
        Controls.Add(buttons);
        Controls.Add(label);
        _list.DoubleClick += (_, _) => Accept();
        _list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Accept(); e.Handled = e.SuppressKeyPress = true; } };
        // KeyPreview lets Escape cancel whichever control has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
        Shown += (_, _) =>
        {
            // Deliberately start with NO highlighted row. Position alone could let
            // eager Enter while the dialog appears confirm the nearest suggestion.
            _list.SelectedIndices.Clear();
            _list.Focus();
        };
    }

    void Accept()
    {
        // With no row selected, Enter, double-click or OK shows an error and leaves the dialog
        // open.
        if (_list.SelectedIndices.Count != 1)
        {
            UiKit.Error("First select the correct item.\nपहले सही माल चुनें।", "Problem");
            return;
        }
        SelectedItem = _items[_list.SelectedIndices[0]];
        DialogResult = DialogResult.OK;
    }
}
