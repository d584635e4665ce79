/*
 * Shows a modal recovery screen for when the database files are present but cannot be opened, and
 * reports which way out the user took. Show builds the dialog, blocks until it closes and returns
 * Choice. Choice starts as Exit and changes only after a successful Unlock or StartFresh. Both
 * actions work on the same list of database paths given at construction. Both report failure
 * through one hidden red label, so the dialog stays open and the user can try again.
 */
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// What to show when this PC holds the shop's database but <b>not</b> the key file that unlocks it.
///
/// <para>
/// That is what happens when the <c>%AppData%\DalrovioBilling\</c> folder is deleted, Windows is reinstalled,
/// or a different user on the PC opens the application - the database file is still beside it, encrypted,
/// and looks exactly like a new installation.
/// </para>
///
/// <para>
/// The recovery code the owner saved <b>unlocks that database, in place, as it was</b>. If nobody has a
/// code, <b>Start fresh</b> moves the existing database into a separate folder first
/// (<see cref="DatabaseKeyRecovery.SetAside"/>), so the old data is kept untouched and can be brought back
/// by <b>Tools → Restore</b> once the code surfaces.
/// </para>
/// </summary>
public sealed class MissingDatabaseKeyDialog : Form
{
    /// <summary>
    /// Every database path handed in. The same list goes to both the unlock call and the set-aside
    /// call, so both act on exactly the same files.
    /// </summary>
    private readonly IReadOnlyList<string> _databases;
    private readonly string _dataFolder;
    private readonly TextBox _code;
    private readonly Label _problem;

    /// <summary>
    /// Defaults to Exit, so closing the window from its title bar is reported as Exit.
    /// </summary>
    public MissingKeyChoice Choice { get; private set; } = MissingKeyChoice.Exit;

    private MissingDatabaseKeyDialog(string dataFolder, IReadOnlyList<string> databases)
    {
        _dataFolder = dataFolder;
        _databases = databases;

        Text = "Meltedex Billing";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 10F);

        var page = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            Padding = new Padding(22, 18, 22, 18),
            Dock = DockStyle.Fill,
        };
        Controls.Add(page);

        page.Controls.Add(Caption("The key that unlocks this shop's data is missing", 15F, FontStyle.Bold, UiKit.TextDark));
        page.Controls.Add(Caption(
            "This PC still has the shop's data, but not the key file that unlocks it. That usually "
            + "happens when the DalrovioBilling folder in AppData is deleted, Windows is reinstalled, or a "
            + "different Windows user signs in. Nothing is damaged and nothing has been changed or deleted.", 10F));

        page.Controls.Add(Caption("I have the recovery code", 11.5F, FontStyle.Bold, UiKit.TextDark, top: 14));
        page.Controls.Add(Caption(
            "The code the owner saved from Tools → Backup (it starts with DALROVIO1). It unlocks the data "
            + "exactly as it was.", 9.5F, color: UiKit.TextMuted));
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 0) };
        _code = new TextBox { Width = 460, Font = FieldFrame.CodeFont, PlaceholderText = "DALROVIO1-XXXXX-XXXXX-…" };
        var use = Action("Unlock", UiKit.Primary);
        use.Click += (_, _) => Unlock();
        row.Controls.Add(new FieldFrame(_code) { Margin = new Padding(0, 0, 8, 0) });
        row.Controls.Add(use);
        page.Controls.Add(row);
        // Starts empty and hidden. Unlock and StartFresh both fill it with the returned error and
        // show it, and the auto-sized form grows to make room.
        _problem = Caption("", 9.5F, color: UiKit.Danger);
        _problem.Visible = false;
        page.Controls.Add(_problem);

        page.Controls.Add(Caption("I don't have it", 11.5F, FontStyle.Bold, UiKit.TextDark, top: 14));
        page.Controls.Add(Caption(
            "Start fresh: the old data is moved into a separate folder beside it - never deleted - and "
            + "the app opens first-time setup. If the code turns up later, Tools → Restore can still "
            + "bring the old data back.", 9.5F, color: UiKit.TextMuted));
        var choices = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
        var fresh = Action("Start fresh", UiKit.Danger);
        fresh.Click += (_, _) => StartFresh();
        var exit = Action("Exit", UiKit.TextMuted);
        exit.Click += (_, _) => { Choice = MissingKeyChoice.Exit; Close(); };
        choices.Controls.Add(fresh);
        choices.Controls.Add(exit);
        page.Controls.Add(choices);

        // Enter runs Unlock from anywhere in the form. Escape clicks Exit, which sets Choice
        // before closing.
        AcceptButton = use;
        CancelButton = exit;
        // Focus is set on Shown rather than in the constructor, because a control cannot take
        // focus before its form is visible.
        Shown += (_, _) => _code.Focus();
    }

    /// <summary>A placeholder path that is never touched: the form only ever reads its arguments.</summary>
    public static Form CreateForEvaluation()
        => new MissingDatabaseKeyDialog(Path.GetTempPath(),
            new[] { Path.Combine(Path.GetTempPath(), "DalrovioBilling.db") });

    public static MissingKeyChoice Show(string dataFolder, IReadOnlyList<string> databases)
    {
        // The using disposes the form and its controls after ShowDialog returns. Choice is a plain
        // property, so it can still be read once the dialog has closed.
        using var dialog = new MissingDatabaseKeyDialog(dataFolder, databases);
        UiKit.ShowInForeground(dialog);
        dialog.ShowDialog();
        return dialog.Choice;
    }

    private void Unlock()
    {
        var result = DatabaseKeyRecovery.Unlock(_code.Text, _databases);
        // On failure the dialog stays open. The error is shown and the whole code is selected, so
        // typing again replaces it instead of appending to it.
        if (!result.Success)
        {
            _problem.Text = result.Error;
            _problem.Visible = true;
            _code.Focus();
            _code.SelectAll();
            return;
        }
        Choice = MissingKeyChoice.Unlocked;
        Close();
    }

    private void StartFresh()
    {
        // Nothing is moved unless the user confirms. Declining leaves the dialog open with Choice
        // unchanged.
        if (!UiKit.Confirm("Start fresh without the old data?\n\n"
            + "The old data is moved into a separate folder and kept. This PC then starts like a new installation.", "Start fresh"))
            return;

        var moved = DatabaseKeyRecovery.SetAside(_dataFolder, _databases);
        // If the move fails, Choice is left as it was, so StartedFresh is only returned after a
        // successful move. On success, Value holds the folder the old data went to, and the
        // message below shows it.
        if (!moved.Success)
        {
            _problem.Text = moved.Error;
            _problem.Visible = true;
            return;
        }
        MessageBox.Show("The old data is kept in:\n" + moved.Value + "\n\n"
            + "The app now starts like a new installation.", "Start fresh", MessageBoxButtons.OK, MessageBoxIcon.Information);
        Choice = MissingKeyChoice.StartedFresh;
        Close();
    }

    /// <summary>
    /// A MaximumSize with zero height caps the width at 640 pixels but lets the label grow
    /// downward, so long sentences wrap instead of widening the window. The top value adds space
    /// above section headings: top 14 gives a 17-pixel top margin. Mnemonics are off, so an
    /// ampersand shows literally.
    /// </summary>
    private static Label Caption(string text, float size, FontStyle style = FontStyle.Regular, Color? color = null, int top = 0)
        => new()
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(640, 0),
            UseMnemonic = false,
            Font = new Font("Segoe UI", size, style),
            ForeColor = color ?? UiKit.TextDark,
            Margin = new Padding(0, top + 3, 0, 3),
        };

    /// <summary>
    /// Flat, borderless buttons with white text on the given colour. They are at least 120 by 38
    /// pixels and grow for longer labels, and the 8-pixel right margin spaces buttons placed side
    /// by side.
    /// </summary>
    private static Button Action(string text, Color color) => new()
    {
        Text = text,
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        MinimumSize = new Size(120, 38),
        Padding = new Padding(10, 2, 10, 2),
        FlatStyle = FlatStyle.Flat,
        BackColor = color,
        ForeColor = Color.White,
        Font = new Font("Segoe UI Semibold", 10F),
        UseMnemonic = false,
        Margin = new Padding(0, 0, 8, 0),
        FlatAppearance = { BorderSize = 0 },
    };
}
