/*
 * Loads every item into a grid, either all of them or only those whose MRP is above zero and equal
 * to the selling price, sorted by name, and shows a verdict counting risky items. Each row keeps
 * the item Id in its Tag. Apply collects the ticked Ids, asks for confirmation, sends them in one
 * bulk update and then reloads, which clears all ticks and recomputes the verdict. Edit permission
 * is read once in the constructor: it disables both apply buttons and also stops Apply.
 */
using System.Drawing;
using System.Windows.Forms;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Masters;

/// <summary>
/// One-shot review of the GST setting across every item, with a check for the combination that
/// overcharges the customer: a Selling Price equal to the printed MRP while GST is still added on top.
///
/// The list can be narrowed to items whose MRP equals their Selling Price. The shopkeeper ticks the
/// items to change and applies the new setting to all of them at once through
/// <see cref="MasterDataService.BulkSetSalePriceTaxMode"/>.
/// </summary>
public class GstModeReviewDialog : Form
{
    private readonly MasterDataService _data;
    private readonly bool _canEdit;

    private readonly DataGridView _grid = UiKit.Grid();
    private readonly CheckBox _onlyCandidates = new()
    {
        Text = "Show only MRP = Selling Price (strong candidate) · सिर्फ़ वे जहाँ MRP = बेचने का भाव",
        AutoSize = true,
        Checked = true,
        UseMnemonic = false
    };

    /// <summary>
    /// LoadGrid rewrites the text and colour after every reload.
    /// </summary>
    private readonly Label _verdict = new()
    {
        Left = 12,
        Top = 126,
        Width = 780,
        Height = 22,
        AutoSize = false,
        UseMnemonic = false,
        Font = new Font("Segoe UI Semibold", 9.5f)
    };

    private readonly Label _why = new()
    {
        Text = "Why this matters: if an item says GST is added separately but its Selling Price was typed from the printed MRP, every bill adds GST on top of that MRP and the customer is overcharged. The other way round, the shop pays GST out of its own pocket.\nक्यों ज़रूरी है: MRP वाले भाव पर दोबारा GST जुड़ जाए तो ग्राहक से ज़्यादा वसूला जाता है।",
        Left = 12,
        Top = 84,
        Width = 780,
        Height = 40,
        AutoSize = false,
        UseMnemonic = false,
        ForeColor = Color.FromArgb(120, 72, 0),
        Font = new Font("Segoe UI", 9f)
    };

    /// <summary>
    /// Holds the full, unfiltered list from the last load, so the verdict always counts across all
    /// items even while the filter is on.
    /// </summary>
    private List<Item> _items = new();

    public GstModeReviewDialog(MasterDataService data, AppSession session)
    {
        _data = data;
        _canEdit = session.Can("Items", PermissionAction.Edit);

        Text = "Bulk GST Price Setting · कई माल की GST सेटिंग";
        Size = new Size(820, 560);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;

        // The Fill grid is added before the top and bottom panels so the docked panels take their
        // space first and the grid fills what remains. Adding it last would let the panels cover
        // the grid's rows.
        BuildGrid();
        Controls.Add(_grid);

        Panel top = new()
        {
            Dock = DockStyle.Top,
            Height = 186,
            BackColor = Color.White
        };
        Label title = new()
        {
            Text = "Review GST in Selling Price · GST सेटिंग जाँचें",
            Left = 12,
            Top = 10,
            Width = 780,
            Height = 30,
            Font = new Font("Segoe UI Semibold", 14f),
            ForeColor = UiKit.TextDark,
            UseMnemonic = false
        };
        Label intro = new()
        {
            Text = "Tick the items you want to change, then choose GST Included or GST Extra.\nजिन माल की GST सेटिंग बदलनी है उन्हें टिक करें, फिर GST शामिल या GST अलग चुनें।",
            Left = 12,
            Top = 46,
            Width = 780,
            Height = 38,
            ForeColor = UiKit.TextMuted,
            Font = new Font("Segoe UI", 9f),
            UseMnemonic = false
        };
        _onlyCandidates.Left = 12;
        _onlyCandidates.Top = 152;
        // Each toggle reloads from the data service and rebuilds the rows, so any ticks made so
        // far are lost.
        _onlyCandidates.CheckedChanged += (_, _) => LoadGrid();

        top.Controls.AddRange(new Control[] { title, intro, _why, _verdict, _onlyCandidates });
        top.Paint += (_, e) => e.Graphics.DrawLine(Pens.Gainsboro, 0, top.Height - 1, top.Width, top.Height - 1);
        Controls.Add(top);

        Panel bottom = new()
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            Padding = new Padding(12, 8, 12, 8)
        };

        Button all = UiKit.Button("Select All · सभी", 0, 8, 120);
        all.Click += (_, _) => SetAllChecked(true);
        Button none = UiKit.Button("Clear · हटाएँ", 130, 8, 110);
        none.Click += (_, _) => SetAllChecked(false);

        Button included = UiKit.Button("Price includes GST", 260, 8, 200, true, UiKit.Success);
        included.Click += (_, _) => Apply(SalePriceTaxMode.Inclusive);
        Button onTop = UiKit.Button("Add GST on top", 470, 8, 190);
        onTop.Click += (_, _) => Apply(SalePriceTaxMode.Exclusive);

        Button close = UiKit.Button("Close · बंद करें", 670, 8, 120);
        // Marking the button as CancelButton lets Escape close the dialog with Cancel.
        close.DialogResult = DialogResult.Cancel;
        CancelButton = close;

        // Select All and Clear stay enabled without edit permission, but only the two apply
        // buttons can change data.
        included.Enabled = onTop.Enabled = _canEdit;
        bottom.Controls.AddRange(new Control[] { all, none, included, onTop, close });
        Controls.Add(bottom);

        LoadGrid();
    }

    private void BuildGrid()
    {
        _grid.Dock = DockStyle.Fill;
        // The grid is editable, but every column except Select is ReadOnly, so the tick box is the
        // only cell a user can change.
        _grid.ReadOnly = false;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Select", HeaderText = "✔", Width = 40 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ItemCode", HeaderText = "Code", Width = 80, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ItemName", HeaderText = "Item · माल", Width = 260, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "SaleRate",
            HeaderText = "Selling Price",
            Width = 100,
            ReadOnly = true,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "0.00" }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Mrp",
            HeaderText = "MRP",
            Width = 90,
            ReadOnly = true,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "0.00" }
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Candidate", HeaderText = "MRP = Selling Price?", Width = 130, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Mode", HeaderText = "Current GST Setting", Width = 150, ReadOnly = true });
        UiKit.StyleGridHeader(_grid);

        // Each tick is committed at once, so Cells["Select"].Value already holds the new bool when
        // Apply or SetAllChecked reads it, instead of staying in an uncommitted edit.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty)
            {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
    }

    private void LoadGrid()
    {
        // Reads up to 100000 items on every call. For example, an item with MRP 50 and selling
        // price 50 is a candidate, while one with MRP 0 and selling price 0 is excluded because of
        // the MRP above zero test.
        _items = _data.Items(null, false, 100000);
        var shown = _onlyCandidates.Checked
            ? _items.Where(i => i.Mrp > 0 && i.Mrp == i.SaleRate).ToList()
            : _items;

        _grid.Rows.Clear();
        foreach (Item item in shown.OrderBy(i => i.ItemName))
        {
            int row = _grid.Rows.Add(
                false,
                item.ItemCode,
                item.ItemName,
                item.SaleRate,
                item.Mrp,
                item.Mrp > 0 && item.Mrp == item.SaleRate ? "Yes · हाँ" : "",
                Labels.TaxModeLabel(item.SalePriceTaxMode));
            // Apply reads this Id back to decide which items to update.
            _grid.Rows[row].Tag = item.Id;
        }

        // Only candidates that add GST on top count here. With MRP 50, selling price 50 and
        // AddOnTop the item counts, but the same prices with AlreadyIncluded do not.
        int suspect = _items.Count(i => i.Mrp > 0 && i.Mrp == i.SaleRate
                                        && i.SalePriceTaxMode == SalePriceTaxMode.Exclusive);
        if (suspect == 0)
        {
            _verdict.ForeColor = UiKit.Success;
            _verdict.Text = "✓ Nothing needs changing — no item would charge GST on top of its MRP. · सब ठीक है।";
        }
        else
        {
            _verdict.ForeColor = UiKit.Danger;
            _verdict.Text = $"⚠ {suspect} item(s) would add GST on top of a printed MRP — tick them and "
                          + $"choose “Already Included”. · {suspect} माल पर MRP के ऊपर GST लग रहा है।";
        }
    }

    /// <summary>
    /// Only rows currently in the grid are affected, so with the filter on this ticks or clears
    /// just the candidate items.
    /// </summary>
    private void SetAllChecked(bool value)
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            row.Cells["Select"].Value = value;
        }
    }

    private void Apply(SalePriceTaxMode mode)
    {
        if (!_canEdit)
        {
            return;
        }
        // A cell that was never ticked holds false or null, and "is true" skips both.
        List<int> ids = _grid.Rows.Cast<DataGridViewRow>()
            .Where(r => r.Cells["Select"].Value is true)
            .Select(r => (int)r.Tag!)
            .ToList();
        if (ids.Count == 0)
        {
            UiKit.Error("Tick at least one item first.\nपहले कम से कम एक माल टिक करें।", "Problem");
            return;
        }

        string label = Labels.TaxModeLabel(mode);
        if (!UiKit.Confirm($"Change GST setting for {ids.Count} item(s) to \"{label}\"?\n{ids.Count} माल की GST सेटिंग बदलें?",
                "Confirm · पुष्टि करें"))
        {
            return;
        }

        // The success message shows the count returned by the service, not the number of ticked
        // rows. On failure the grid is not reloaded, so the ticks stay in place.
        Result<int> result = _data.BulkSetSalePriceTaxMode(ids, mode);
        if (!result.Success)
        {
            UiKit.Error(result.Error, "Problem");
            return;
        }
        UiKit.Info($"Updated {result.Value} item(s) to {label}.\n{result.Value} माल अपडेट हो गए।", "Done ✔");
        LoadGrid();
    }
}
