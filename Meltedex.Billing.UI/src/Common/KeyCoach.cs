/*
 * One shortcut table per form drives three things: the key handler hooked in the constructor, the
 * text strip from Strip, and the F1 dialog from ShowOverlay. Entries must be added with Add or
 * Note before Strip is called, because the strip text is fixed when the label is made. The key
 * handler and the dialog read the list live. F1 is registered first and is always listed last.
 */
using System.Windows.Forms;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// The F1 keyboard coach — the same idea as the unit-based form's strip
/// ("c कार | y बचे | b ब्राउज़"), made general: every data-entry form gets a
/// line at its foot, and the whole shortcut table stays one keystroke away,
/// because nobody memorises shortcuts from a manual and the operator who does
/// not know the keys is the one who reads the wrong bill out.
///
/// The strip is plain text built once, and the overlay is its own dialog,
/// shown modally over the host form.
/// </summary>
public sealed class KeyCoach
{
    readonly Form _form;
    readonly string _screen;
    readonly List<Entry> _entries = new();

    public KeyCoach(Form form, string screenName)
    {
        _form = form;
        _screen = screenName;
        // KeyPreview lets the form see keys before the focused control does, so shortcuts work
        // from inside text boxes and grids.
        form.KeyPreview = true;
        form.KeyDown += (_, e) =>
        {
            // The first matching entry wins, so a later Add for a key already bound, F1 included,
            // never runs. Note entries have no action and are skipped.
            var hit = _entries.FirstOrDefault(x => x.Run != null && x.Key == e.KeyData);
            if (hit?.Run is null) return;
            if (hit.When is not null && !hit.When()) return;   // a guarded shortcut stays a no-op while its condition fails
            hit.Run();
            // Marking the key both handled and suppressed stops the focused control from also
            // acting on it.
            e.Handled = e.SuppressKeyPress = true;
        };
        _entries.Add(new Entry(Keys.F1, "F1 मदद", "This help · इस स्क्रीन के सारे shortcuts", ShowOverlay));
    }

    /// <summary>Registers a shortcut: its strip text, its overlay line, the action
    /// it runs, and an optional condition that must hold for it to run.</summary>
    public KeyCoach Add(Keys key, string strip, string overlay, Action run, Func<bool>? when = null)
    {
        _entries.Add(new Entry(key, strip, overlay, run, when));
        return this;
    }

    /// <summary>Strip-only entry: listed in the strip and the overlay, bound to no key.</summary>
    public KeyCoach Note(string strip, string overlay)
    {
        _entries.Add(new Entry(Keys.None, strip, overlay, null));
        return this;
    }

    public Control Strip() => new Label
    {
        Dock = DockStyle.Bottom, Height = 26, UseMnemonic = false,
        ForeColor = UiKit.TextMuted, Font = UiKit.HindiHintFont,
        BackColor = Color.FromArgb(248, 250, 252),
        Padding = new Padding(12, 5, 0, 0),
        Text = "⌨  " + string.Join("   ·   ", Ordered().Select(x => x.Strip)),
    };

    /// <summary>
    /// Keeps registration order but moves the F1 entry to the end, for both the strip and the
    /// dialog.
    /// </summary>
    IEnumerable<Entry> Ordered() => _entries.Where(x => x.Key != Keys.F1).Concat(_entries.Where(x => x.Key == Keys.F1));

    void ShowOverlay()
    {
        // The height grows by 34 pixels per entry, matching the row step below, plus room for the
        // closing Ctrl+K line.
        using var dlg = new Form
        {
            Text = "Shortcuts — " + _screen, ClientSize = new Size(460, 70 + _entries.Count * 34),
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            BackColor = Color.White, KeyPreview = true,
        };
        int y = 16;
        foreach (var e in Ordered())
        {
            dlg.Controls.Add(new Label
            {
                Text = e.Key == Keys.None ? "—" : KeyName(e.Key), Left = 20, Top = y, Width = 130, Height = 26,
                Font = new Font("Consolas", 11f, FontStyle.Bold), ForeColor = UiKit.Primary, UseMnemonic = false,
            });
            dlg.Controls.Add(new Label { Text = e.Overlay, Left = 160, Top = y + 2, Width = 286, Height = 26, ForeColor = UiKit.TextDark, UseMnemonic = false });
            y += 34;
        }
        dlg.Controls.Add(new Label { Text = "Ctrl+K — Search everything · कहीं भी खोजें (हर स्क्रीन पर)", Left = 20, Top = y + 4, Width = 420, ForeColor = UiKit.Accent, UseMnemonic = false });
        // F1 closes the dialog too, so the same key opens and shuts it. The dialog's KeyPreview
        // lets it see these keys first.
        dlg.KeyDown += (_, ke) => { if (ke.KeyCode is Keys.Escape or Keys.F1) dlg.Close(); };
        dlg.ShowDialog(_form);
    }

    static string KeyName(Keys k)
    {
        // Example: Control|S prints as "S, Control", and the Replace drops ", Control". The next
        // line then rebuilds it as "Ctrl+S". Control|Delete becomes "Ctrl+Delete", which the
        // switch shortens to "Ctrl+Del".
        var s = k.ToString().Replace("Control, ", "Ctrl+").Replace(", Control", "");
        if ((k & Keys.Control) == Keys.Control) s = "Ctrl+" + (k & ~Keys.Control);
        return (k & ~Keys.Control) switch { Keys.Escape => s.Replace("Escape", "Esc"), Keys.Delete => s.Replace("Delete", "Del"), _ => s };
    }

    sealed record Entry(Keys Key, string Strip, string Overlay, Action? Run, Func<bool>? When = null);
}
