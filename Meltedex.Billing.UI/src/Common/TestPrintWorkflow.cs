/*
 * Runs a printer test from the first-day checklist, the company setup and the bill screens. Run
 * prints a page marked as a test on this PC's printer for the paper. Setup first lets the owner
 * choose that printer and its layout: margins and black-and-white for A4, and the shrink for
 * either paper. The choices are kept by DesktopPrinterChoice and a test page then shows the
 * result. Either way the verdict comes back as one message the screen can show.
 */
using System.IO;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.UI.Common;

/// <summary>The verdict of a test print: whether it reached a printer, and what to tell the owner.</summary>
public sealed record TestPrintExecution(bool Success, string Message);

public static class TestPrintWorkflow
{
    public static TestPrintExecution Run(PrinterTestKind kind, Company company, IWin32Window owner)
    {
        var paper = kind == PrinterTestKind.A4 ? PrinterPaper.A4 : PrinterPaper.Thermal;
        try
        {
            Func<string> render = kind == PrinterTestKind.A4
                ? () => InvoicePdf.GenerateTest(company)
                : () => InvoicePdf.GenerateThermal(InvoicePdf.CreatePrinterTestInvoice(company), company,
                    Path.Combine(Path.GetTempPath(), $"Dalrovio_Thermal_Print_Test_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"), testDocument: true);
            return DesktopPrintJob.PrintPdf(render, "Printer test", out var printer, owner, paper: paper)
                ? new TestPrintExecution(true, $"Test page sent to {printer} · टेस्ट पेज भेजा गया")
                : new TestPrintExecution(false, "No printer was chosen · कोई प्रिंटर नहीं चुना");
        }
        catch (Exception ex)
        {
            return new TestPrintExecution(false, UiErrorReporter.ReportReadOnly(ex, "The test page did not print"));
        }
    }

    /// <summary>
    /// The printer is asked for even when one is remembered, and the answer is remembered; closing
    /// the printer list or the layout leaves both as they were and prints nothing.
    /// </summary>
    public static TestPrintExecution Setup(PrinterTestKind kind, Company company, IWin32Window owner)
    {
        var paper = kind == PrinterTestKind.A4 ? PrinterPaper.A4 : PrinterPaper.Thermal;
        var printer = DesktopPrinterChoice.Resolve(paper, owner, overrideOnce: true);
        if (printer is null) return new TestPrintExecution(false, "No printer was chosen · कोई प्रिंटर नहीं चुना");
        using (var dialog = new LayoutDialog(printer, paper))
        {
            if (dialog.ShowDialog(owner) != DialogResult.OK)
                return new TestPrintExecution(false, "Printer setup was closed · प्रिंटर सेटअप बंद किया");
        }
        DesktopPrinterChoice.Save(paper, printer);
        return Run(kind, company, owner);
    }

    /// <summary>The saved layout of one printer, changed and kept only on OK.</summary>
    private sealed class LayoutDialog : Form
    {
        private readonly ComboBox _margins = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        private readonly NumericUpDown[] _mm = Enumerable.Range(0, 4).Select(_ => new NumericUpDown { Maximum = Core.PrintMargins.MaximumMillimetres, Width = 60 }).ToArray();
        private readonly CheckBox _blackAndWhite = new() { Text = "Black and white · काला-सफ़ेद", AutoSize = true };
        private readonly NumericUpDown _shrink = new() { Maximum = Core.PrintFit.MaximumShrinkPercent, Increment = Core.PrintFit.ShrinkStepPercent, Width = 60 };

        public LayoutDialog(string printer, PrinterPaper paper)
        {
            Text = "Printer layout · " + printer;
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false;
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; Padding = new Padding(12);
            var layout = DesktopPrinterChoice.Layout(printer);
            var rows = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill };
            if (paper == PrinterPaper.A4)
            {
                // The three words DesktopPrinterChoice reads: automatic, letterhead space, or own margins.
                _margins.Items.AddRange(new object[] { "auto", "letterhead", "own" });
                _margins.SelectedItem = _margins.Items.Contains(layout.Margins) ? layout.Margins : "auto";
                var values = new[] { layout.Top, layout.Bottom, layout.Left, layout.Right };
                for (var i = 0; i < 4; i++) _mm[i].Value = Math.Clamp(values[i], 0, Core.PrintMargins.MaximumMillimetres);
                _margins.SelectedIndexChanged += (_, _) => Array.ForEach(_mm, n => n.Enabled = (string)_margins.SelectedItem! == "own");
                Array.ForEach(_mm, n => n.Enabled = (string)_margins.SelectedItem! == "own");
                _blackAndWhite.Checked = layout.BlackAndWhite;
                rows.Controls.Add(new Label { Text = "Margins · हाशिया", AutoSize = true });
                rows.Controls.Add(_margins);
                var own = new FlowLayoutPanel { AutoSize = true };
                foreach (var (name, box) in new[] { "Top", "Bottom", "Left", "Right" }.Zip(_mm))
                    own.Controls.AddRange(new Control[] { new Label { Text = name + " mm", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, box });
                rows.Controls.Add(own);
                rows.Controls.Add(_blackAndWhite);
            }
            _shrink.Value = DesktopPrinterChoice.Shrink(printer);
            rows.Controls.Add(new Label { Text = "Shrink % · छोटा करें", AutoSize = true });
            rows.Controls.Add(_shrink);
            var ok = new Button { Text = "Save and print test", DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            var buttons = new FlowLayoutPanel { AutoSize = true };
            buttons.Controls.AddRange(new Control[] { ok, cancel });
            rows.Controls.Add(buttons);
            Controls.Add(rows);
            AcceptButton = ok; CancelButton = cancel;
            ok.Click += (_, _) =>
            {
                if (paper == PrinterPaper.A4)
                {
                    layout.Margins = (string)_margins.SelectedItem!;
                    (layout.Top, layout.Bottom, layout.Left, layout.Right) = ((int)_mm[0].Value, (int)_mm[1].Value, (int)_mm[2].Value, (int)_mm[3].Value);
                    layout.BlackAndWhite = _blackAndWhite.Checked;
                }
                layout.Seen = true;
                DesktopPrinterChoice.SaveLayout(printer, layout);
                DesktopPrinterChoice.SaveShrink(printer, (int)_shrink.Value);
            };
        }
    }
}
