/*
 * Modal picker that lists the given Drive backups, one row per entry in the order received, with
 * the first row preselected. Each row's Tag keeps its CloudBackupEntry, which Accept reads back
 * from the selected row. Choose shows the dialog and returns that entry only when the dialog ends
 * with OK.
 */
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

/// <summary>Concise date-and-type chooser for Google Drive recovery.</summary>
internal sealed class CloudBackupPickerDialog : Form
{
    public CloudBackupEntry? SelectedBackup { get; private set; }

    private readonly DataGridView _grid = UiKit.Grid();

    private CloudBackupPickerDialog(IReadOnlyList<CloudBackupEntry> backups)
    {
        Text = "Restore from Google Drive";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(760, 440);
        Size = new Size(900, 560);
        FormBorderStyle = FormBorderStyle.Sizable;

        var heading = new Label
        {
            Dock = DockStyle.Top,
            Height = 70,
            Padding = new Padding(18, 12, 18, 8),
            Font = new Font("Segoe UI Semibold", 15F),
            Text = "Choose a backup to restore\nNewest backup is shown first"
        };

        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Date", HeaderText = "BACKUP DATE", Width = 170 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Kind", HeaderText = "TYPE", Width = 110 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "BACKUP FILE", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Size", HeaderText = "SIZE", Width = 100 });
        UiKit.StyleGridHeader(_grid);

        foreach (var backup in backups)
        {
            // Name markers are tested in this order and the first match wins, so a name holding
            // both _Auto_ and _PreRestore_ shows as Automatic. A name with none of them shows as
            // Manual.
            string kind = backup.Name.Contains("_Auto_", StringComparison.OrdinalIgnoreCase)
                ? "Automatic"
                : backup.Name.Contains("_Checkpoint_", StringComparison.OrdinalIgnoreCase)
                    ? "Checkpoint"
                    : backup.Name.Contains("_PreRestore_", StringComparison.OrdinalIgnoreCase)
                        ? "Safety"
                        : backup.Name.Contains("_PreUpgrade_", StringComparison.OrdinalIgnoreCase)
                            ? "Before update"
            : "Manual";
            var index = _grid.Rows.Add(
                backup.CreatedAt.ToString("dd-MM-yyyy HH:mm"),
                kind,
                backup.Name,
                FormatSize(backup.Size));
            // The Tag is what Accept returns, so the displayed text is never parsed back.
            _grid.Rows[index].Tag = backup;
        }
        if (_grid.Rows.Count > 0)
        {
            _grid.Rows[0].Selected = true;
        }

        _grid.CellDoubleClick += (_, e) =>
        {
            // Row index -1 is the header row, so double-clicking a column header does not accept.
            if (e.RowIndex >= 0)
            {
                Accept();
            }
        };

        var use = UiKit.Button("Download and restore", 0, 0, 190, true);
        use.Dock = DockStyle.Right;
        use.Click += (_, _) => Accept();
        var cancel = UiKit.Button("Cancel", 0, 0, 110, true);
        cancel.Dock = DockStyle.Right;
        // Setting DialogResult on a modal form closes it, and Choose then returns null.
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var actionBar = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 58,
            Padding = new Padding(12)
        };
        actionBar.Controls.Add(use);
        actionBar.Controls.Add(cancel);

        Controls.Add(_grid);
        Controls.Add(actionBar);
        Controls.Add(heading);
        // Enter and Esc run the same handlers as the two buttons.
        AcceptButton = use;
        CancelButton = cancel;
    }

    public static CloudBackupEntry? Choose(IWin32Window owner, IReadOnlyList<CloudBackupEntry> backups)
    {
        using var dialog = new CloudBackupPickerDialog(backups);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedBackup : null;
    }

    private void Accept()
    {
        // With no row selected, an error is shown and DialogResult is left unset, so the dialog
        // stays open for another try.
        SelectedBackup = (_grid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault()?.Tag as CloudBackupEntry);
        if (SelectedBackup == null)
        {
            UiKit.Error("Choose one backup first.", "Problem");
            return;
        }

        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Sizes below 1 MiB show as whole KB with a floor of 1; for example, 300 bytes gives 1 KB and
    /// 1,048,575 gives 1,024 KB. From 1,048,576 up, sizes show as MB to one decimal; for example,
    /// 5,242,880 gives 5.0 MB.
    /// </summary>
    private static string FormatSize(long bytes) => bytes < 1024 * 1024
        ? $"{Math.Max(1, bytes / 1024.0):N0} KB"
        : $"{bytes / 1024.0 / 1024.0:N1} MB";
}
