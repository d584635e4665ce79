/*
 * Lists, adds, opens and removes the files attached to one purchase entry, while DocumentService
 * does the storage work. The dialog keeps _rows as the last ForPurchase result, in the same order
 * as the list view rows, and rebuilds both after every add or remove. When canEdit is false, Add
 * and Remove are disabled but Open stays available.
 */
using System.Drawing;
using System.Windows.Forms;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Transactions;

/// <summary>Attach / view / remove the supplier's own bills for ONE purchase entry
/// (one entry may carry several), and say where every file lives.</summary>
public sealed class PurchaseDocumentsDialog : Form
{
    private readonly DocumentService _documents;
    private readonly int _purchaseId;
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
    };
    /// <summary>
    /// Row i of the list view is always _rows[i]; SelectedId relies on this, so only LoadRows fills
    /// the two, and it fills them together.
    /// </summary>
    private List<DocumentAttachment> _rows = new();

    public PurchaseDocumentsDialog(DocumentService documents, int purchaseId, string billNumber, bool canEdit = true)
    {
        _documents = documents;
        _purchaseId = purchaseId;

        Text = UiLocalizer.TranslateHtmlCaption("Bill documents · बिल की फाइलें", "Purchase Bill Documents") + " — " + billNumber;
        Size = new Size(760, 440);
        StartPosition = FormStartPosition.CenterScreen;

        _list.Columns.Add("File · फाइल", 260);
        _list.Columns.Add("Size", 80);
        _list.Columns.Add("Added", 130);
        _list.Columns.Add("Where · कहाँ", 220);

        var add = UiKit.Button("📎 ADD FILE · फाइल लगाएँ", 12, 8, 210, true, UiKit.Success);
        var open = UiKit.Button("OPEN · खोलें", 232, 8, 150, true, null);
        var remove = UiKit.Button("REMOVE · हटाएँ", 392, 8, 160, true, UiKit.Danger);
        var close = UiKit.Button("CLOSE · बंद", 562, 8, 170, false, null);
        add.Enabled = remove.Enabled = canEdit;
        add.Click += (_, _) => Add();
        open.Click += (_, _) => Open();
        remove.Click += (_, _) => Remove();
        // Close ends the dialog through its DialogResult and is also the CancelButton, so Escape
        // closes the dialog too.
        close.DialogResult = DialogResult.Cancel;

        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 58 };
        buttons.Controls.AddRange(new Control[] { add, open, remove, close });

        var note = new Label
        {
            Dock = DockStyle.Top, Height = 54, Padding = new Padding(12, 8, 8, 4),
            Text = "PDF/JPG/PNG, maximum 15 MB each · PDF/JPG/PNG, हर फाइल अधिकतम 15 MB",
        };

        // The Fill list is added before the docked panel and label. Controls added later are
        // docked first, so the list takes the space left between them.
        Controls.Add(_list);
        Controls.Add(buttons);
        Controls.Add(note);
        CancelButton = close;
        _list.DoubleClick += (_, _) => Open();
        LoadRows();
    }

    /// <summary>
    /// Returns null unless exactly one row is selected.
    /// </summary>
    private int? SelectedId()
        => _list.SelectedIndices.Count == 1 ? _rows[_list.SelectedIndices[0]].Id : null;

    private void LoadRows()
    {
        _rows = _documents.ForPurchase(_purchaseId);
        _list.Items.Clear();
        foreach (var row in _rows)
        {
            var item = new ListViewItem(row.OriginalFileName);
            // Shown in whole kilobytes: 3000 bytes is about 2.93 and prints as 3 KB.
            item.SubItems.Add($"{row.SizeBytes / 1024.0:N0} KB");
            item.SubItems.Add(row.CreatedAt.ToString("dd-MM-yyyy HH:mm"));
            item.SubItems.Add(_documents.WhereIs(row));
            _list.Items.Add(item);
        }
    }

    private void Add()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Bills (PDF/JPG/PNG)|*.pdf;*.jpg;*.jpeg;*.png",
            Multiselect = true,
            Title = "Choose supplier bill · सप्लायर बिल चुनें",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Files are added one at a time, and the first failure shows its error and stops the loop.
        // Files added before the failure stay attached and appear after the reload.
        foreach (var path in dialog.FileNames)
        {
            var result = _documents.AddToPurchase(_purchaseId, path);
            if (!result.Success) { UiKit.Error(result.Error!); break; }
        }
        LoadRows();
    }

    /// <summary>
    /// Runs from the button and double-click handlers. The wait cursor is cleared in finally even
    /// when OpenAsync throws.
    /// </summary>
    private async void Open()
    {
        if (SelectedId() is not { } id) { UiKit.Error("Select a file first.\nपहले फाइल चुनें।"); return; }
        UseWaitCursor = true;
        try
        {
            var result = await _documents.OpenAsync(id);
            if (!result.Success) UiKit.Error(result.Error!);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void Remove()
    {
        if (SelectedId() is not { } id) { UiKit.Error("Select a file first.\nपहले फाइल चुनें।"); return; }
        // Nothing is removed unless the user confirms; after a failed remove the list is left as
        // it was.
        if (!UiKit.Confirm("Remove this attached file? The purchase entry remains safe.\nयह फाइल हटाएँ? खरीद एंट्री नहीं हटेगी।", "Remove file")) return;
        var result = _documents.Remove(id);
        if (!result.Success) { UiKit.Error(result.Error!); return; }
        LoadRows();
    }
}
