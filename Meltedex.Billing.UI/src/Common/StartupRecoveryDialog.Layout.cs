/*
 * Lays out the damaged-database dialog: what went wrong, the technical detail, the newest local
 * backup when there is one, and a button for each place the books can be restored from. The
 * latest-backup button is disabled when no backup was found.
 */
namespace Meltedex.Billing.UI.Common;

internal sealed partial class StartupRecoveryDialog
{
    private StartupRecoveryDialog(string detail, string? latest)
    {
        Text = "Restore your data · डेटा वापस लाएँ";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        BackColor = Color.White;
        ClientSize = new Size(720, 330);

        var page = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(24, 20, 24, 16),
        };
        page.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(670, 0), UseMnemonic = false,
            Font = new Font("Segoe UI Semibold", 13f), ForeColor = UiKit.TextDark,
            Text = "Meltedex Billing could not open this firm's data.\nइस फर्म का डेटा नहीं खुल सका।",
        });
        page.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(670, 0), UseMnemonic = false, ForeColor = UiKit.TextMuted,
            Margin = new Padding(0, 8, 0, 0), Text = detail,
        });
        page.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(670, 0), UseMnemonic = false, ForeColor = UiKit.TextDark,
            Margin = new Padding(0, 12, 0, 12),
            Text = latest is null
                ? "No backup was found on this computer. Restore from Google Drive or pick a backup file."
                : "Newest backup on this computer: " + latest,
        });
        _choices = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
        AddChoiceButton("Restore newest backup", StartupRecoveryChoice.LatestBackup, 0, latest is null);
        AddChoiceButton("From Google Drive", StartupRecoveryChoice.GoogleDrive, 0, false);
        AddChoiceButton("Pick a backup file…", StartupRecoveryChoice.Browse, 0, false);
        page.Controls.Add(_choices);

        var exit = UiKit.Button("Exit", 0, 0, 120);
        exit.Margin = new Padding(0, 16, 0, 0);
        exit.Click += ExitClicked;
        page.Controls.Add(exit);
        CancelButton = exit;
        Controls.Add(page);
    }
}
