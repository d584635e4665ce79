/*
 * Makes a free-text party combo box end on a real party. When focus leaves with typed text and no
 * selected entry, Validating looks for an exact name, GSTIN or phone match and selects it.
 * Otherwise it ranks party names with ProductSuggestionEngine and asks the user to confirm one in
 * a modal dialog. If nothing matches or the dialog is cancelled, validation is cancelled. The
 * chosen party is selected by its position in the list that parties() returns, so the combo's
 * items must be in that same order.
 */
using System.Windows.Forms;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

/// <summary>A free-text picker may autocomplete/sort what is visibly displayed,
/// but whatever it believes exists must be one real row. Leaving the box with an
/// approximate match shows suggestions instead of selecting one that
/// merely looks close.</summary>
public static class SafePartySearch
{
    public static void Attach(Form owner, ComboBox combo, Func<IReadOnlyList<Party>> parties)
    {
        combo.DropDownStyle = ComboBoxStyle.DropDown;
        // Turns off built-in autocomplete so the box is never completed to a nearby entry on its
        // own; the DropDown style still allows free typing.
        combo.AutoCompleteMode = AutoCompleteMode.None;
        combo.Validating += (_, e) =>
        {
            var typed = combo.Text.Trim();
            // Empty text passes, and text with a list entry already selected needs no check.
            if (typed.Length == 0 || combo.SelectedIndex >= 0) return;
            // parties() is called on each check, so matching uses the data as it is when focus
            // leaves.
            var all = parties();
            var exact = all.FirstOrDefault(p =>
                p.Name.Equals(typed, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(p.Gstin) && p.Gstin.Equals(typed, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(p.Phone) && p.Phone.Equals(typed, StringComparison.OrdinalIgnoreCase)));
            if (exact is not null)
            {
                combo.SelectedIndex = IndexOf(all, exact.Id);
                return;
            }

            // Only names are ranked; GSTIN and phone count only when they match exactly.
            var ranked = ProductSuggestionEngine.Search(all.Select(p => new ProductSuggestion(p.Name, true)), typed, 8);
            // Names that repeat, ignoring case, map to the first party in list order.
            var lookup = all.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var choices = ranked.Select(n => lookup.GetValueOrDefault(n.Name)).Where(p => p is not null).Cast<Party>().ToList();
            if (choices.Count == 0)
            {
                // Cancelling Validating keeps focus in the combo until the text is fixed or
                // cleared.
                e.Cancel = true;
                UiKit.Error("No matching party found.\nमिलती हुई पार्टी नहीं मिली।", "Problem");
                return;
            }
            using var dialog = new ConfirmPartyMatchDialog(typed, choices);
            if (dialog.ShowDialog(owner) != DialogResult.OK || dialog.SelectedParty is null)
            {
                e.Cancel = true;
                return;
            }
            combo.SelectedIndex = IndexOf(all, dialog.SelectedParty.Id);
        };
    }

    static int IndexOf(IReadOnlyList<Party> parties, int id)
    {
        for (var i = 0; i < parties.Count; i++) if (parties[i].Id == id) return i;
        return -1;
    }
}

/// <summary>
/// Works like the item dialog: Accept maps the selected row index to _parties, because rows are
/// added in the same order.
/// </summary>
sealed class ConfirmPartyMatchDialog : Form
{
    readonly IReadOnlyList<Party> _parties;
    readonly ListView _list = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
        MultiSelect = false, HideSelection = false
    };
    public Party? SelectedParty { get; private set; }

    public ConfirmPartyMatchDialog(string typed, IReadOnlyList<Party> parties)
    {
        _parties = parties;
        Text = "Check party · पार्टी जाँचें";
        Size = new(680, 360);
        StartPosition = FormStartPosition.CenterParent;
        var label = new Label
        {
            Dock = DockStyle.Top, Height = 68, Padding = new(14, 10, 8, 4),
            Text = $"You typed: {typed}\nCheck name, phone and GSTIN before choosing · देखकर ही चुनें"
        };
        _list.Columns.Add("Party", 260);
        _list.Columns.Add("Phone · फोन", 130);
        _list.Columns.Add("GSTIN", 190);
        foreach (var party in parties)
        {
            var row = new ListViewItem(party.Name);
            // A null phone or GSTIN shows a dash so the column is not left blank.
            row.SubItems.Add(party.Phone ?? "—");
            row.SubItems.Add(party.Gstin ?? "—");
            _list.Items.Add(row);
        }
        var ok = UiKit.Button("✓  USE SELECTED · यही चुनें", 12, 8, 230, true, UiKit.Success);
        var cancel = UiKit.Button("CANCEL · वापस", 255, 8, 150, true);
        ok.Click += (_, _) => Accept();
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 58 };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        Controls.Add(_list); Controls.Add(buttons); Controls.Add(label);
        _list.DoubleClick += (_, _) => Accept();
        _list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Accept(); e.Handled = e.SuppressKeyPress = true; } };
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
        // Clearing the selection on show means a quick Enter gets the select-first error instead
        // of confirming the top suggestion.
        Shown += (_, _) =>
        {
            _list.SelectedIndices.Clear();
            _list.Focus();
        };
    }

    void Accept()
    {
        if (_list.SelectedIndices.Count != 1)
        {
            UiKit.Error("First select the correct party.\nपहले सही पार्टी चुनें।", "Problem");
            return;
        }
        SelectedParty = _parties[_list.SelectedIndices[0]];
        DialogResult = DialogResult.OK;
    }
}
