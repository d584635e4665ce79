/*
 * Remembers which printer this computer uses for A4 and for thermal paper, plus a shrink
 * percentage and layout choices for each printer, all in one JSON file under the user's
 * application data folder. Every read reloads the whole file through Load, and every save rewrites
 * it through Write, so nothing is cached between calls. Resolve ties this together: it returns the
 * remembered printer, else picks one automatically from the installed names, else asks through
 * PrinterPicker, and saves the answer unless the choice is a one-off. Other helpers read a
 * printer's colour support and queue status.
 */
using System.ComponentModel;
using System.Drawing.Printing;
using System.IO;
using System.Printing;
using System.Text.Json;
using System.Text.RegularExpressions;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Keeps the PC's printers by their Windows names, one for A4 and one for
/// thermal paper, along with per-printer shrink and layout choices.
/// </summary>
public static class DesktopPrinterChoice
{
    /// <summary>
    /// ApplicationData is the current Windows user's roaming profile folder, so each user keeps
    /// separate choices.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalrovioBilling", "printer-preferences.json");
    /// <summary>
    /// This is the shape of the JSON file; a property that is absent comes back as null, and
    /// callers read null as nothing saved.
    /// </summary>
    private sealed class Names
    {
        public string? A4 { get; set; }
        public string? Thermal { get; set; }
        public Dictionary<string, int>? Shrink { get; set; }
        public Dictionary<string, PrinterLayout>? Layout { get; set; }
    }

    /// <summary>What the dialog remembers for one printer across runs.</summary>
    public sealed class PrinterLayout
    {
        /// <summary>Whether a preview has ever been shown for this printer.</summary>
        public bool Seen { get; set; }
        /// <summary>
        /// Always keeps WantsPreview true even after Seen has been set.
        /// </summary>
        public bool Always { get; set; }
        public bool BlackAndWhite { get; set; }
        /// <summary>
        /// "letterhead" leaves 45 mm at the top and nothing elsewhere, and "own" uses the four
        /// millimetre values below. Any other word, "auto" included, gives default PrintMargins.
        /// </summary>
        public string Margins { get; set; } = "auto";
        public int Top { get; set; } = 10;
        public int Bottom { get; set; } = 10;
        public int Left { get; set; } = 10;
        public int Right { get; set; } = 10;

        public PrintMargins ToMargins() => Margins switch
        {
            "letterhead" => PrintMargins.FromMillimetres(45, 0, 0, 0),
            "own" => PrintMargins.FromMillimetres(Top, Bottom, Left, Right),
            _ => default
        };
    }

    public static IReadOnlyList<string> Installed()
    {
        // Names are sorted case-blind in the current culture for display; a failure reading the
        // printer list gives an empty list.
        try { return PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToArray(); }
        catch { return []; }
    }

    public static string? Saved(PrinterPaper paper)
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // Reads the file directly, without going through Load; a missing file, bad JSON or a
            // JSON null all give null.
            var n = JsonSerializer.Deserialize<Names>(File.ReadAllText(FilePath));
            return paper == PrinterPaper.A4 ? n?.A4 : n?.Thermal;
        }
        catch { return null; }
    }

    public static void Save(PrinterPaper paper, string printer)
    {
        var names = Load();
        // Read-modify-write keeps the other paper's printer and the shrink and layout maps as they
        // were.
        if (paper == PrinterPaper.A4) names.A4 = printer; else names.Thermal = printer;
        Write(names);
    }

    /// <summary>
    /// How far output is shrunk for this printer, in percent, kept between 0
    /// and 50. Per printer, matched case-blind; 0 when nothing is recorded.
    /// </summary>
    public static int Shrink(string printer)
    {
        var shrink = Load().Shrink;
        // Stored values are clamped on read, so 70 gives 50 and -5 gives 0. Because Load rebuilds
        // the map case-blind, "HP Laser" also matches "hp laser".
        return shrink is not null && shrink.TryGetValue(printer, out var percent) ? Math.Clamp(percent, 0, 50) : 0;
    }

    public static void SaveShrink(string printer, int percent)
    {
        var names = Load();
        names.Shrink ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Zero or below removes the entry, which Shrink then reads as 0. Positive values are
        // stored as given, even above 50, and are clamped only when read.
        if (percent <= 0) names.Shrink.Remove(printer); else names.Shrink[printer] = percent;
        Write(names);
    }

    /// <summary>What was chosen for this printer last time. Per printer, not
    /// per machine.</summary>
    public static PrinterLayout Layout(string printer)
    {
        var layouts = Load().Layout;
        // A printer with no entry gets a new PrinterLayout: not yet seen, automatic margins and 10
        // mm on each side.
        return layouts is not null && layouts.TryGetValue(printer, out var layout) ? layout : new PrinterLayout();
    }

    public static void SaveLayout(string printer, PrinterLayout layout)
    {
        var names = Load();
        names.Layout ??= new Dictionary<string, PrinterLayout>(StringComparer.OrdinalIgnoreCase);
        names.Layout[printer] = layout;
        Write(names);
    }

    /// <summary>
    /// Whether a printer takes colour, from the driver's own print capabilities
    /// — never from the printer's name. False when the printer can't be read.
    /// </summary>
    public static bool PrintsColour(string printer)
    {
        try
        {
            var settings = new PrinterSettings { PrinterName = printer };
            // IsValid is tested first, so SupportsColor is read only for a printer name Windows
            // recognises.
            return settings.IsValid && settings.SupportsColor;
        }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception or System.ArgumentException) { return false; }
    }

    /// <summary>Whether any preview should be required of a printer: one never
    /// shown, or one the operator asked to be shown again.</summary>
    public static bool WantsPreview(string printer)
    {
        var layout = Layout(printer);
        // Layout falls back to a new object, so null here can only come from a null entry in the
        // file, and that asks for no preview.
        return layout is not null && (!layout.Seen || layout.Always);
    }

    private static Names Load()
    {
        try
        {
            // A missing file, a JSON null or any exception all start from an empty Names.
            var names = !File.Exists(FilePath) ? new Names() : JsonSerializer.Deserialize<Names>(File.ReadAllText(FilePath)) ?? new Names();
            // System.Text.Json builds case-sensitive dictionaries, so both maps are copied with a
            // case-blind comparer. If the file holds two keys that differ only in case, this copy
            // throws, and the catch returns an empty Names.
            if (names.Shrink is not null) names.Shrink = new Dictionary<string, int>(names.Shrink, StringComparer.OrdinalIgnoreCase);
            if (names.Layout is not null) names.Layout = new Dictionary<string, PrinterLayout>(names.Layout, StringComparer.OrdinalIgnoreCase);
            return names;
        }
        catch { return new Names(); }
    }

    private static void Write(Names names)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The JSON goes to a sibling .tmp file first and is then moved over the real file,
        // replacing it, so a reader never sees a half-written file.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(names));
        File.Move(tmp, FilePath, true);
    }

    /// <summary>
    /// A hint must start the name or follow a character that is not a letter or digit. So "Counter
    /// POS-80" matches, but "Deposit slips" does not, because there "pos" follows the letter "e".
    /// </summary>
    public static bool LooksThermal(string name) => Regex.IsMatch(name, @"(^|[^a-z0-9])(pos|thermal|80mm|58mm|tvs|tm-|rp\d|rp-)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches anywhere in the name, case-blind; for example "Microsoft Print to PDF" matches.
    /// </summary>
    public static bool LooksVirtual(string name) => Regex.IsMatch(name, @"pdf|xps|onenote|fax|microsoft print|document writer", RegexOptions.IgnoreCase);

    /// <summary>
    /// What the Windows print queue reports as wrong with this printer —
    /// offline, paused, unavailable or out of paper — or null when nothing is
    /// reported or the queue can't be read.
    /// </summary>
    public static string? KnownProblem(string name)
    {
        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(name);
            // Refresh re-reads the queue's status. The checks run in this order, so a queue that
            // is both offline and paused reports only "is offline".
            queue.Refresh();
            if (queue.IsOffline) return "is offline";
            if (queue.IsPaused) return "is paused";
            if (queue.IsNotAvailable || queue.IsInError) return "is unavailable";
            if (queue.IsOutOfPaper) return "is out of paper";
        }
        catch { /* never block printing on the probe */ }
        return null;
    }

    public static string? Resolve(PrinterPaper paper, IWin32Window owner, bool overrideOnce = false)
    {
        var installed = Installed();
        var candidates = installed.Where(name => !LooksVirtual(name)).ToArray();

        if (!overrideOnce)
        {
            var saved = Saved(paper);
            if (saved is not null && installed.Contains(saved, StringComparer.OrdinalIgnoreCase)) return saved;
            // a remembered printer is kept even when it is not installed right
            // now; never quietly print somewhere else
            if (saved is not null) return saved;
            string? automatic = null;
            // With exactly one physical printer, it is chosen only if its name suits the paper.
            // With only "Counter POS-80" installed, Thermal takes it at once, while A4 goes on to
            // the default-printer test.
            if (candidates.Length == 1 && (paper == PrinterPaper.A4 ? !LooksThermal(candidates[0]) : LooksThermal(candidates[0])))
                automatic = candidates[0]; // the only physical printer, and it suits this paper
            else if (paper == PrinterPaper.Thermal)
            {
                // With several physical printers, a thermal pick is made only when exactly one
                // name looks thermal; two or none go to the picker.
                var thermal = candidates.Where(LooksThermal).ToArray();
                if (thermal.Length == 1) automatic = thermal[0];
            }
            else
            {
                // the Windows default, unless it is virtual or looks thermal
                var defaultName = new PrinterSettings().PrinterName;
                if (candidates.Contains(defaultName, StringComparer.OrdinalIgnoreCase) && !LooksThermal(defaultName))
                    automatic = defaultName;
            }
            // An automatic pick is saved, so later calls return it through the remembered-printer
            // path.
            if (automatic is not null) { Save(paper, automatic); return automatic; }
        }

        // Reached with overrideOnce, or when no printer could be picked. The picker lists every
        // installed printer, virtual ones included, and preselects the saved name.
        using var picker = new PrinterPicker(paper, installed, Saved(paper));
        if (picker.ShowDialog(owner) != DialogResult.OK) return null;
        // A one-off override returns the choice without replacing the remembered printer.
        if (!overrideOnce) Save(paper, picker.SelectedPrinter!);
        return picker.SelectedPrinter;
    }

    private sealed class PrinterPicker : Form
    {
        private readonly ListBox _list = new() { Dock = DockStyle.Fill, AccessibleName = "Printers" };
        public string? SelectedPrinter => _list.SelectedItem as string;

        public PrinterPicker(PrinterPaper paper, IReadOnlyList<string> installed, string? selected)
        {
            Text = paper == PrinterPaper.A4 ? "Choose A4 printer" : "Choose thermal printer";
            AccessibleName = Text;
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(430, 280);
            var label = new Label { Dock = DockStyle.Top, Height = 64, Text = installed.Count == 0 ? "No printers are installed on this PC. Connect a printer, then try again." : "Choose a printer for this PC:", AccessibleName = "Printer choice", Padding = new Padding(12, 10, 8, 0) };
            _list.Items.AddRange(installed.Cast<object>().ToArray());
            // A name that is not in the list, or null, leaves SelectedIndex at -1, and that starts
            // the fallbacks below.
            _list.SelectedItem = selected;
            if (_list.SelectedIndex < 0)
            {
                var preferred = paper == PrinterPaper.Thermal
                    ? installed.FirstOrDefault(name => !LooksVirtual(name) && LooksThermal(name))
                    : installed.FirstOrDefault(name => !LooksVirtual(name) && !LooksThermal(name));
                _list.SelectedItem = preferred;
            }
            // As a last resort the first name is selected, so OK never gives null while any
            // printer is listed.
            if (_list.SelectedIndex < 0 && _list.Items.Count > 0) _list.SelectedIndex = 0;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 8, 8) };
            var ok = new Button { Text = "Use printer", AccessibleName = "Use selected printer", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(115, 34), Padding = new Padding(8, 2, 8, 2) };
            var cancel = new Button { Text = "Cancel", AccessibleName = "Cancel printer choice", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(95, 34), Padding = new Padding(8, 2, 8, 2) };
            // an empty list has nothing to choose, so "Use printer" stays off
            ok.Enabled = installed.Count > 0;
            // With right-to-left flow, the first button added, "Use printer", sits at the far
            // right.
            buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
            // Docking runs from the last-added control to the first, so the buttons and label take
            // their edges before the Fill list takes the space left over.
            Controls.Add(_list); Controls.Add(label); Controls.Add(buttons);
            AcceptButton = ok; CancelButton = cancel;
            Shown += (_, _) => _list.Focus();
        }
    }
}
