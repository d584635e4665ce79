/*
 * Prints a rendered PDF on this PC's printer for its paper. The printer is resolved first through
 * DesktopPrinterChoice, which asks when none is known and every time for a one-off choice, and a
 * problem the Windows queue reports stops the job before anything is rendered. Each PDF page is
 * then drawn as an image through a Windows print job: A4 pages are placed by PrintFit with the
 * printer's shrink and margins and turned grey when it prints black and white, while a thermal
 * receipt fills the roll's width from the top.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Drawing.Printing;
using Meltedex.Billing.Core;
using PDFtoImage;

namespace Meltedex.Billing.UI.Common;

public static class DesktopPrintJob
{
    /// <summary>Prints the PDF that render returns; see the overload that reports the printer.</summary>
    public static bool PrintPdf(Func<string> render, string title, IWin32Window? owner = null, bool chooseOnce = false,
        bool throwWhenUnavailable = true, PrinterPaper paper = PrinterPaper.A4)
        => PrintPdf(render, title, out _, owner, chooseOnce, throwWhenUnavailable, paper);

    /// <summary>
    /// Returns true once the job is handed to Windows, with the printer's name in printer. A closed
    /// printer choice returns false with printer empty. A queue problem or a failed job throws, or
    /// returns false when throwWhenUnavailable is off.
    /// </summary>
    public static bool PrintPdf(Func<string> render, string title, out string printer, IWin32Window? owner = null,
        bool chooseOnce = false, bool throwWhenUnavailable = true, PrinterPaper paper = PrinterPaper.A4)
    {
        printer = DesktopPrinterChoice.Resolve(paper, owner!, chooseOnce) ?? "";
        if (printer.Length == 0) return false;
        var problem = DesktopPrinterChoice.KnownProblem(printer) is { } known ? $"The printer “{printer}” {known}." : null;
        if (problem is null)
        {
            try { Print(File.ReadAllBytes(render()), title, printer, paper); return true; }
            catch (Exception ex) when (ex is InvalidPrinterException or System.ComponentModel.Win32Exception)
            {
                problem = $"The printer “{printer}” did not take the job: {ex.Message}";
            }
        }
        if (throwWhenUnavailable) throw new InvalidOperationException(problem);
        return false;
    }

    private static void Print(byte[] pdf, string title, string printer, PrinterPaper paper)
    {
        var pageCount = Conversion.GetPageCount(pdf);
        var shrink = DesktopPrinterChoice.Shrink(printer);
        var layout = DesktopPrinterChoice.Layout(printer);
        var margins = paper == PrinterPaper.A4 ? layout.ToMargins() : default;
        var page = 0;
        using var job = new PrintDocument { DocumentName = title };
        job.PrinterSettings.PrinterName = printer;
        if (!job.PrinterSettings.IsValid) throw new InvalidPrinterException(job.PrinterSettings);
        job.PrintPage += (_, e) =>
        {
            using var png = new MemoryStream();
            Conversion.SavePng(png, pdf, page, options: new RenderOptions(Dpi: paper == PrinterPaper.A4 ? 300 : 203));
            png.Position = 0;
            using var image = Image.FromStream(png);
            var sheet = e.PageBounds;
            var printable = e.PageSettings.PrintableArea;
            RectangleF box;
            if (paper == PrinterPaper.A4)
            {
                var placed = PrintFit.Place(new PrintBox(0, 0, sheet.Width, sheet.Height),
                    new PrintBox(printable.X, printable.Y, printable.Width, printable.Height), true,
                    image.Width, image.Height, shrink, margins);
                box = new RectangleF(placed.Left, placed.Top, placed.Width, placed.Height);
            }
            else
            {
                // A receipt keeps its proportions across the roll's printable width, less any shrink.
                var width = printable.Width * (1f - Math.Clamp(shrink, 0, PrintFit.MaximumShrinkPercent) / 100f);
                box = new RectangleF((printable.Width - width) / 2f, 0, width, width * image.Height / image.Width);
            }
            if (paper == PrinterPaper.A4 && layout.BlackAndWhite)
            {
                using var grey = new ImageAttributes();
                grey.SetColorMatrix(new ColorMatrix(new[]
                {
                    new[] { .299f, .299f, .299f, 0f, 0f }, new[] { .587f, .587f, .587f, 0f, 0f },
                    new[] { .114f, .114f, .114f, 0f, 0f }, new[] { 0f, 0f, 0f, 1f, 0f }, new[] { 0f, 0f, 0f, 0f, 1f },
                }));
                e.Graphics!.DrawImage(image, Rectangle.Round(box), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, grey);
            }
            else e.Graphics!.DrawImage(image, box);
            e.HasMorePages = ++page < pageCount;
        };
        job.Print();
    }
}
