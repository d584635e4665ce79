/*
 * Lists the firms in a fixed dialog and returns, through SelectedConnectionString, the base
 * connection string pointed at the chosen firm's database. The list box items are added in the
 * same order as _entries, so a list index is also an index into _entries. Adding a firm opens a
 * modal sub-dialog that checks the name, the duplicate rule and the licence limit, then picks a
 * database name no other entry uses. It saves the registry, selects the new firm and opens it at
 * once, which closes the picker with OK.
 */
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.Core;
using static Meltedex.Billing.UI.Common.UiKit;

namespace Meltedex.Billing.UI.Forms;

public class CompanyPickerForm : Form
{
    /// <summary>
    /// The caller's list object itself, not a copy, so firms added here also appear in the list the
    /// caller passed in.
    /// </summary>
    private readonly List<CompanyEntry> _entries;
    private readonly string _baseConnection;
    private readonly ListBox _list = new()
    {
        Left = 24, Top = 76, Width = 452, Height = 220,
        Font = new Font("Segoe UI Semibold", 12), IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle,
    };

    /// <summary>
    /// Stays null unless OpenSelected succeeds, so it is null after Exit or after closing the
    /// window.
    /// </summary>
    public string? SelectedConnectionString { get; private set; }

    public CompanyPickerForm(List<CompanyEntry> entries, string baseConnection)
    {
        _entries = entries;
        _baseConnection = baseConnection;
        Text = "Choose Firm";
        ClientSize = new Size(500, 372);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        BackColor = Color.White;

        Controls.Add(Header("Choose Firm · फर्म चुनें"));
        Controls.Add(_list);
        foreach (var entry in _entries) _list.Items.Add(entry.Name);
        // Preselects the first firm so Enter or Open works without a click; with no firms the
        // index stays -1 and OpenSelected shows an error instead.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;

        _list.DoubleClick += (_, _) => OpenSelected();
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                OpenSelected();
                e.Handled = true;
            }
        };

        var open = Button("▶  Open · खोलें", 24, 312, 170, true, Success);
        open.Click += (_, _) => OpenSelected();
        Controls.Add(open);

        var add = Button("➕  New Firm · नई फर्म", 204, 312, 190);
        add.Click += (_, _) => AddFirm();
        Controls.Add(add);

        var exit = Button("Exit", 404, 312, 72);
        // Closes the dialog with Cancel and leaves SelectedConnectionString null.
        exit.DialogResult = DialogResult.Cancel;
        AcceptButton = open;
        CancelButton = exit;
        Controls.Add(exit);

        Shown += (_, _) => _list.Focus();
    }

    private void OpenSelected()
    {
        if (_list.SelectedIndex < 0)
        {
            UiKit.Error("Choose a firm from the list.\nसूची से फर्म चुनें।");
            return;
        }

        // Uses the list index directly on _entries, which relies on both collections keeping the
        // same order.
        SelectedConnectionString = CompanyRegistry.WithDatabase(_baseConnection, _entries[_list.SelectedIndex].Database);
        DialogResult = DialogResult.OK;
        Close();
    }

    private void AddFirm()
    {
        // Set only by the Create handler, and read once the modal sub-dialog returns to decide
        // whether to open the new firm.
        bool created = false;
        using var dlg = new Form
        {
            Text = "New Firm · नई फर्म", ClientSize = new Size(420, 150), FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White,
        };
        dlg.Controls.Add(new Label { Text = "Firm name · फर्म का नाम", Left = 16, Top = 16, Width = 380, UseMnemonic = false });
        var name = new TextBox { Left = 16, Top = 44, Width = 388 };
        dlg.Controls.Add(new FieldFrame(name));
        var create = Button("✔  Create · बनाएँ", 16, 92, 170, true, Success);
        create.Click += (_, _) =>
        {
            string firm = name.Text.Trim();
            if (firm.Length == 0)
            {
                UiKit.Error("Enter the firm name.\nनाम डालें।");
                return;
            }

            // Names are compared without regard to case, so "Acme" and "ACME" count as the same
            // firm.
            if (_entries.Any(e => e.Name.Equals(firm, StringComparison.OrdinalIgnoreCase)))
            {
                UiKit.Error("A firm with this name already exists.\nयह नाम पहले से है।");
                return;
            }

            // A non-null return is the refusal message to show, and the firm is not created.
            string? limitReached = LicenseFirmPolicy.RefuseAddFirm(_entries.Count, LicenseRuntime.Current);
            if (limitReached != null) { UiKit.Error(limitReached); return; }

            string db = CompanyRegistry.SanitizeDbName(firm);
            int n = 2;
            while (_entries.Any(e => e.Database.Equals(db, StringComparison.OrdinalIgnoreCase))) db = CompanyRegistry.SanitizeDbName(firm) + n++;

            _entries.Add(new CompanyEntry(firm, db));
            // The registry is saved before the list box changes, and the new entry's index matches
            // its list position.
            CompanyRegistry.Save(_entries);
            _list.Items.Add(firm);
            _list.SelectedIndex = _list.Items.Count - 1;
            created = true;
            dlg.DialogResult = DialogResult.OK;
            dlg.Close();
        };
        dlg.Controls.Add(create);
        var cancel = Button("Cancel · बंद", 202, 92, 150);
        cancel.DialogResult = DialogResult.Cancel;
        dlg.AcceptButton = create;
        dlg.CancelButton = cancel;
        dlg.Controls.Add(cancel);
        dlg.Shown += (_, _) => name.Focus();
        dlg.ShowDialog(this);
        // A successful create opens the new firm immediately, which also closes this picker.
        if (created) OpenSelected();
    }
}
