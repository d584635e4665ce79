/*
 * Turns sales bills, orders, challans, returns, purchase bills and vouchers into QuestPDF
 * documents, and writes them as PDF files or as PNG page images for preview. File paths go to
 * DesktopPrintJob for printing. Every A4 document goes through BuildFrom, which takes a
 * SalesInvoice; the Adapt overloads copy each other record type into a new SalesInvoice so one
 * layout serves them all. Sales bills try the HTML renderer first and use BuildFrom only if it
 * throws, while thermal receipts and vouchers have their own single-page layouts. Amount due and
 * return details come from services read from Program.Services at render time, with the bill's own
 * figures used when none is available.
 */
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Meltedex.Billing.UI.Common;

public static class InvoicePdf
{
    /// <summary>
    /// Labels for the three challan copies. When a challan is passed, BuildFrom makes one A4 page
    /// definition per label, in this order.
    /// </summary>
    private static readonly string[] ChallanCopies = ["ORIGINAL FOR CONSIGNEE", "DUPLICATE FOR TRANSPORTER", "TRIPLICATE FOR CONSIGNER"];
    /// <summary>
    /// A single null entry, so the same copy loop makes exactly one page, and the header skips the
    /// copy-label line because the label is null.
    /// </summary>
    private static readonly string[] SingleCopy = [null!];

    /// <summary>Return context for a bill — what came back against this sale and how much cash went out. Null
    /// when the bill was never returned against, which keeps the footer block off a clean receipt.</summary>
    internal static InvoiceReturnInfo? ReturnInfo(SalesInvoice inv)
        => inv.Id > 0 ? Program.Services?.GetService<CreditNoteService>()?.ReturnInfoFor(inv.Id, inv.GrandTotal) : null;

    // One layout and one look for every bill: the Studio layout answers everywhere.
    public static bool UsesStudioLayout(SalesInvoice inv, Company company) => true;

    /// <summary>Render the invoice PDF and print it. Returns the path.</summary>
    public static string GenerateAndOpen(SalesInvoice inv, Company company, bool chooseOnce = false)
    {
        // The print result and the chosen printer are thrown away, so the caller gets the path
        // whether or not anything reached a printer.
        GenerateAndPrint(inv, company, chooseOnce, out var path, out _);
        return path;
    }

    /// <summary>Render the invoice PDF and try printing it directly. Returns <see langword="false"/> when Windows had no direct printing route.</summary>
    public static bool GenerateAndPrint(SalesInvoice inv, Company company, bool chooseOnce, out string path, out string printer)
    {
        // The PDF is written before any print attempt, so the file exists even when printing
        // fails. The lambda captures the local copy because C# does not allow an out parameter to
        // be captured in a lambda.
        var file = path = Generate(inv, company);
        // With throwWhenUnavailable false, a missing print route comes back as a false result
        // instead of an exception, and that result is passed straight to the caller.
        return DesktopPrintJob.PrintPdf(() => file, "Bill", chooseOnce: chooseOnce, throwWhenUnavailable: false, printer: out printer);
    }

    /// <summary>Render the invoice PDF to <paramref name="path"/> (a temp file by default). Returns the path.</summary>
    public static string Generate(SalesInvoice inv, Company company, string? path = null)
    {
        // Slashes in bill numbers would be read as folder separators, so they become hyphens:
        // INV/24/7 gives Invoice_INV-24-7.pdf in the temp folder. The same bill number always
        // leads to the same file name.
        path ??= Path.Combine(Path.GetTempPath(), $"Invoice_{inv.InvoiceNumber.Replace('/', '-')}.pdf");
        // UsesStudioLayout returns true for every input, so every bill takes the HTML route first.
        if (UsesStudioLayout(inv, company))
        {
            // Any exception from the HTML renderer is caught here, and control drops to the
            // QuestPDF layout below with the same path and title. The return context is the one
            // input that does not reach the fallback.
            try { return HtmlInvoicePdf.Render(inv, company, SalesDocumentTitle(inv, company), path, ReturnInfo(inv)); }
            catch { /* Studio/Chromium failed — fall through to the typed layout rather than produce no bill */ }
        }

        // Cancellation comes from the stored status. CorrectionNote supplies the correction banner
        // and the number of the replacing bill, and either may be null, in which case that banner
        // is left out.
        BuildFrom(inv, company, SalesDocumentTitle(inv, company), cancelled: inv.Status == InvoiceStatus.Cancelled,
            correction: CorrectionNote.For(inv), replacedBy: CorrectionNote.ReplacedBy(inv)).GeneratePdf(path);
        return path;
    }

    /// <summary>Render a printer test page and print it.</summary>
    public static string GenerateTestAndOpen(Company company)
    {
        var path = GenerateTest(company);
        // Called with the default options, and its result is ignored, so the path is returned
        // whether or not the test page printed.
        DesktopPrintJob.PrintPdf(() => path, "Printer test");
        return path;
    }

    /// <summary>Render a printer test page (clearly marked, not a bill) to a path.</summary>
    public static string GenerateTest(Company company, string? path = null)
    {
        // The sample takes the company's state code and GST scheme, so the header block, GSTIN
        // line and scheme notice reflect the real shop.
        var sample = CreatePrinterTestInvoice(company);
        // The timestamp, down to the second, gives each test run its own file, while bill files
        // are named from the bill number.
        path ??= Path.Combine(Path.GetTempPath(), $"Dalrovio_A4_Print_Test_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        // Return info is null because the sample has never been saved or returned against. If the
        // HTML route throws, the QuestPDF layout draws the same title together with its test
        // watermark.
        try { HtmlInvoicePdf.Render(sample, company, "TEST — NOT A BILL", path, null, true); }
        catch { BuildFrom(sample, company, "TEST — NOT A BILL", testDocument: true).GeneratePdf(path); }
        return path;
    }

    /// <summary>A one-line sample bill used only for printer alignment tests; never saved.</summary>
    public static SalesInvoice CreatePrinterTestInvoice(Company company) => new()
    {
        InvoiceNumber = "TEST", InvoiceDate = DateTime.Today, PlaceOfSupplyStateCode = company.StateCode,
        GstSchemeSnapshot = company.GstScheme, CompositionCategorySnapshot = company.CompositionCategory,
        Status = InvoiceStatus.Draft,
        TotalTaxable = 100, GrandTotal = 100, PaidNowAmount = 100, AmountInWords = AmountInWords.ToRupees(100),
        Party = new Party { Name = "Sample customer" },
        Items = new List<SalesInvoiceItem>
        {
            new()
            {
                // The figures all agree: one unit at 100 with no tax gives taxable 100 and line
                // total 100, and PaidNowAmount 100 leaves the fallback amount due at zero. With Id
                // 0 and Draft status, the UPI block in BuildFrom is never drawn.
                Item = new Item { ItemName = "Printer alignment test item" }, HsnCode = "0000",
                Quantity = 1, DisplayQuantity = 1, DisplayUnit = "PCS", DisplayRate = 100, BaseUnitsPerDisplayUnit = 1,
                Rate = 100, Taxable = 100, LineTotal = 100
            }
        }
    };

    /// <summary>
    /// Extra data a delivery challan prints: its purpose text and vehicle number. Passing one to
    /// BuildFrom also switches to three labelled copies and to challan wording in the labels and
    /// footer.
    /// </summary>
    internal sealed record ChallanPrint(string Purpose, string Vehicle);

    /// <summary>
    /// Builds the A4 document for any record already shaped as a SalesInvoice. The title heads each
    /// page, and the reference is an optional bold line under the date, such as the bill a return
    /// is against. Cancelled and testDocument each add a watermark and a banner. Nothing is
    /// rendered until GeneratePdf or GenerateImages runs on the returned Document.
    /// </summary>
    private static Document BuildFrom(SalesInvoice inv, Company company, string title, string? reference = null, bool cancelled = false,
        bool testDocument = false, ChallanPrint? challan = null, CorrectionNotice? correction = null, string? replacedBy = null)
        => Document.Create(doc =>
        {
            // A challan prints once per copy; every other document prints a single unlabelled copy.
            foreach (var copyLabel in challan == null ? SingleCopy : ChallanCopies)
            {
                // Each copy is one page definition. QuestPDF can flow a long item table across
                // several physical pages inside it and repeats the header and footer on each.
                doc.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    // The margin is 28 points, since QuestPDF measures in points unless told
                    // otherwise.
                    page.Margin(28);
                    page.DefaultTextStyle(t => t.FontSize(9));

                    // The foreground layer is drawn over the content, so the light red word sits
                    // on top of the table. The checks are chained, so a test page shows only the
                    // test watermark even if it is also cancelled.
                    if (testDocument)
                        page.Foreground().AlignCenter().AlignMiddle().Text("TEST — NOT A BILL").Bold().FontSize(48).FontColor(Colors.Red.Lighten3);
                    else if (cancelled)
                        page.Foreground().AlignCenter().AlignMiddle().Text("CANCELLED").Bold().FontSize(72).FontColor(Colors.Red.Lighten3);

                    page.Header().Column(col =>
                    {
                        col.Item().AlignCenter().Text(title).Bold().FontSize(14);
                        // Null for every non-challan document, so only challan pages get a copy
                        // line.
                        if (copyLabel != null) col.Item().AlignCenter().Text(copyLabel).Bold().FontSize(9);
                        if (testDocument)
                            col.Item().AlignCenter().PaddingTop(2).Text("*** PRINTER TEST — NO TRANSACTION WAS SAVED ***").Bold().FontSize(11).FontColor(Colors.Red.Medium);
                        // With no replacing bill, the banner declares the bill void; otherwise it
                        // names the bill that replaced it.
                        if (cancelled)
                            col.Item().AlignCenter().PaddingTop(2)
                                .Text(replacedBy == null ? "*** CANCELLED / रद्द — NOT A VALID BILL ***" : "*** CANCELLED — REPLACED BY " + replacedBy + " ***")
                                .Bold().FontSize(12).FontColor(Colors.Red.Medium);
                        if (correction != null)
                        {
                            // The headline is upper-cased only here; the thermal receipt prints it
                            // as stored.
                            col.Item().AlignCenter().PaddingTop(2).Text(correction.Headline.ToUpperInvariant()).Bold().FontSize(11).FontColor(Colors.Blue.Darken2);
                            col.Item().AlignCenter().Text(correction.Sentence).FontSize(8.5f).FontColor(Colors.Blue.Darken3);
                        }

                        col.Item().PaddingTop(6).Row(row =>
                        {
                            // Shop — left side
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text(company.Name).Bold().FontSize(12);
                                if (!string.IsNullOrWhiteSpace(company.Address)) c.Item().Text(company.Address);
                                // Blank parts are dropped before joining, so a city without a
                                // pincode has no trailing hyphen, and with neither part the line
                                // begins at State.
                                var cityPin = string.Join(" - ", new[] { company.City, company.Pincode }.Where(s => !string.IsNullOrWhiteSpace(s)));
                                c.Item().Text($"{(cityPin.Length > 0 ? cityPin + "   " : "")}State: {GstStateCodes.NameForCode(company.StateCode)} ({company.StateCode})");
                                // The GSTIN is chosen from the scheme and GSTIN captured on the
                                // bill, with the company passed alongside. A blank result removes
                                // the GSTIN line.
                                var printGstin = FirmGstIdentity.ForPrint(inv.GstSchemeSnapshot, inv.FirmGstinSnapshot, company);
                                if (!string.IsNullOrWhiteSpace(printGstin)) c.Item().Text("GSTIN: " + printGstin).Bold();
                                if (!string.IsNullOrWhiteSpace(company.Phone)) c.Item().Text("Phone: " + company.Phone);
                            });
                            // Bill — right side
                            row.ConstantItem(200).Column(c =>
                            {
                                // The right-hand column is a fixed 200 points wide, and the shop
                                // block takes the remaining width.
                                c.Item().Text((challan == null ? "Invoice" : "Challan") + " No: " + inv.InvoiceNumber).Bold();
                                c.Item().Text($"Date: {inv.InvoiceDate:dd-MM-yyyy}");
                                // Callers pass the against-reference of a return here; bills and
                                // orders leave it null, so no line appears.
                                if (!string.IsNullOrWhiteSpace(reference)) c.Item().Text(reference).Bold();
                                c.Item().Text($"Place of Supply: {GstStateCodes.NameForCode(inv.PlaceOfSupplyStateCode)} ({inv.PlaceOfSupplyStateCode})");
                                // For a challan, the Cash/Credit line is replaced by the purpose
                                // and, when set, the vehicle number.
                                if (challan == null) c.Item().Text("Type: " + (inv.IsCredit ? "Credit" : "Cash"));
                                else
                                {
                                    c.Item().Text("Purpose: " + challan.Purpose);
                                    if (!string.IsNullOrWhiteSpace(challan.Vehicle)) c.Item().Text("Vehicle No: " + challan.Vehicle).Bold();
                                }
                            });
                        });
                    });

                    page.Content().PaddingVertical(8).Column(col =>
                    {
                        col.Item().Border(1).Padding(6).Column(c =>
                        {
                            c.Item().Text(challan == null ? "Bill To:" : "Consignee:").Bold();
                            // Party may be null. The name line then prints empty, and the GSTIN
                            // and state lines below are skipped.
                            c.Item().Text(inv.Party?.Name ?? "");
                            if (!string.IsNullOrWhiteSpace(inv.BillingAddress)) c.Item().Text(inv.BillingAddress);
                            if (!string.IsNullOrWhiteSpace(inv.CustomerPhone)) c.Item().Text("Mobile: " + inv.CustomerPhone);
                            if (!string.IsNullOrWhiteSpace(inv.Party?.Gstin)) c.Item().Text("GSTIN: " + inv.Party.Gstin);
                            if (!string.IsNullOrWhiteSpace(inv.Party?.StateCode)) c.Item().Text($"State: {GstStateCodes.NameForCode(inv.Party.StateCode)} ({inv.Party.StateCode})");
                        });

                        // Item table
                        bool hasLineDisc = inv.Items.Any(l => l.DiscountPercent > 0);
                        // The Disc% column exists only when some line has a discount above zero.
                        // The column definition, the header row and every data row test the same
                        // flag, so the cell count always matches the column count.
                        col.Item().PaddingTop(8).Table(table =>
                        {
                            table.ColumnsDefinition(cols =>
                            {
                                cols.ConstantColumn(24);   // #
                                cols.RelativeColumn(3);   // Item
                                cols.ConstantColumn(55);   // HSN
                                cols.ConstantColumn(45);   // Qty
                                cols.ConstantColumn(55);   // Rate
                                if (hasLineDisc) cols.ConstantColumn(40); // Disc%
                                cols.ConstantColumn(60);   // Taxable
                                cols.ConstantColumn(40);   // GST%
                                cols.ConstantColumn(60);   // Tax
                                cols.ConstantColumn(65);   // Total
                            });

                            // Header cell helpers. HR right-aligns the numeric headings so they
                            // sit over the right-aligned values.
                            void H(string t) => table.Cell().Background(Colors.Grey.Lighten2).Padding(3).Text(t).Bold();
                            void HR(string t) => table.Cell().Background(Colors.Grey.Lighten2).Padding(3).AlignRight().Text(t).Bold();
                            H("#"); H("Item"); H("HSN"); HR("Qty"); HR("Rate");
                            if (hasLineDisc) HR("Disc%");
                            HR("Taxable"); HR("GST%"); HR("Tax"); HR("Total");

                            // Serial numbers start at 1 and follow the order of inv.Items.
                            int n = 1;
                            foreach (var line in inv.Items)
                            {
                                // A line carries either IGST or the CGST/SGST pair, so the shown
                                // rate is IGST when set, else the two halves added: CGST 9 and
                                // SGST 9 show as 18. Cess is left out of the rate but counted in
                                // the tax amount beside it.
                                var taxPct = line.IgstRate > 0 ? line.IgstRate : line.CgstRate + line.SgstRate;
                                var taxAmt = line.CgstAmount + line.SgstAmount + line.IgstAmount + line.CessAmount;
                                table.Cell().Padding(3).Text((n++).ToString());
                                table.Cell().Padding(3).Column(c =>
                                {
                                    c.Item().Text(line.Item?.ItemName ?? "");
                                    // An empty result means no second, smaller line is drawn under
                                    // the item name.
                                    var details = PriceModeDisplay.PharmaDetails(line);
                                    if (details.Length > 0) c.Item().Text(details).FontSize(6.5f).FontColor(Colors.Grey.Medium);
                                });
                                table.Cell().Padding(3).Text(line.HsnCode ?? "");
                                // Quantity and rate text come from PriceModeDisplay instead of
                                // being formatted from Quantity and Rate here.
                                table.Cell().Padding(3).AlignRight().Text(PriceModeDisplay.QuantityCell(line));
                                table.Cell().Padding(3).AlignRight().Text(PriceModeDisplay.RateCell(line));
                                // Undiscounted lines get a blank cell, not 0. Format 0.# prints 10
                                // as 10 and 12.5 as 12.5.
                                if (hasLineDisc) table.Cell().Padding(3).AlignRight().Text(line.DiscountPercent > 0 ? line.DiscountPercent.ToString("0.#") : "");
                                table.Cell().Padding(3).AlignRight().Text(line.Taxable.ToString("0.00"));
                                table.Cell().Padding(3).AlignRight().Text(taxPct.ToString("0.#"));
                                table.Cell().Padding(3).AlignRight().Text(taxAmt.ToString("0.00"));
                                table.Cell().Padding(3).AlignRight().Text(line.LineTotal.ToString("0.00"));
                            }
                        });

                        // Totals
                        col.Item().PaddingTop(8).AlignRight().Column(c =>
                        {
                            // Zero amounts are skipped, so an intra-state bill shows CGST and SGST
                            // but no IGST row, and a bill without round-off shows no round-off
                            // row. Negative values print with a leading minus from N2.
                            void Row(string label, decimal value)
                            {
                                if (value == 0) return;
                                c.Item().Row(r =>
                                {
                                    r.ConstantItem(120).Text(label);
                                    r.ConstantItem(90).AlignRight().Text("₹ " + value.ToString("N2"));
                                });
                            }
                            Row("Taxable", inv.TotalTaxable);
                            Row("CGST", inv.TotalCgst);
                            Row("SGST", inv.TotalSgst);
                            Row("IGST", inv.TotalIgst);
                            Row("Cess", inv.TotalCess);
                            // Listed for information only: as its label says, it is already inside
                            // the figures above and is not subtracted again here.
                            Row("Bill discount (included above)", inv.BillDiscount);
                            Row("Round Off", inv.RoundOff);
                            // Grand Total does not go through Row's zero check, so it always
                            // prints, even at 0.00.
                            c.Item().PaddingTop(3).Row(r =>
                            {
                                r.ConstantItem(120).Text("Grand Total").Bold();
                                r.ConstantItem(90).AlignRight().Text("₹ " + inv.GrandTotal.ToString("N2")).Bold();
                            });
                            // The payment split and the balance line appear only when
                            // InvoicePaymentDisplay says this bill needs a breakdown.
                            if (InvoicePaymentDisplay.ShowBreakdown(inv))
                            {
                                // One row per payment part, and a part of zero is dropped by the
                                // Row helper.
                                foreach (var pt in InvoicePaymentDisplay.Parts(inv))
                                    Row("Paid now (" + InvoicePaymentDisplay.Label(pt.Mode) + ") · अभी भुगतान", pt.Amount);
                                c.Item().PaddingTop(3).Row(r =>
                                {
                                    r.ConstantItem(120).Text("Balance Due · बाकी").Bold();
                                    // For a saved bill, this is the live amount due from
                                    // settlements rather than a figure worked out from this bill's
                                    // own paid-now amount.
                                    r.ConstantItem(90).AlignRight().Text("₹ " + BalanceDue(inv).ToString("N2")).Bold();
                                });
                            }
                        });

                        // A single footnote covers every line whose rate includes GST.
                        if (inv.Items.Any(l => l.SalePriceTaxMode == SalePriceTaxMode.Inclusive))
                            col.Item().PaddingTop(2).Text("* Rate (Incl.) — GST is already included in this rate. · भाव में GST शामिल है।").FontSize(7).FontColor(Colors.Grey.Medium);
                        col.Item().PaddingTop(6).Text("Amount in words: " + inv.AmountInWords).Italic();
                        // Regular-scheme bills get null here, and no notice line is drawn.
                        var taxNotice = SalesTaxNotice(inv);
                        if (taxNotice != null) col.Item().PaddingTop(6).Text(taxNotice).FontSize(8).Bold();

                        // Bank and UPI details come from the template settings resolved for this
                        // bill and company.
                        var settings = InvoiceTemplateSettings.ForBill(company, inv);
                        // The bank line needs the toggle plus a bank name or an account number. A
                        // blank IFSC or branch still prints its label with nothing after it.
                        if (settings.ShowBank && (!string.IsNullOrWhiteSpace(settings.BankName) || !string.IsNullOrWhiteSpace(settings.BankAccount)))
                        {
                            var accountName = string.IsNullOrWhiteSpace(settings.BankAccountName) ? "" : "A/c name: " + settings.BankAccountName + "  ";
                            col.Item().PaddingTop(8).Text(accountName + $"Bank: {settings.BankName}  A/c: {settings.BankAccount}  IFSC: {settings.BankIfsc}  Branch: {settings.BankBranch}").FontSize(8);
                        }
                        // The QR code is drawn only for a saved, posted bill. Records made by the
                        // Adapt methods never set Id, so they fail the first test and never show
                        // it.
                        if (inv.Id > 0 && inv.Status == InvoiceStatus.Active && settings.ShowPaymentQr)
                        {
                            // A link for the exact amount due is tried first. If it is null, the
                            // plain shop link is tried; if that is also null, neither caption nor
                            // image is drawn.
                            var dueLink = UpiPaymentLink.ForAmount(settings.UpiId, company.Name, CurrentAmountDue(inv));
                            var link = dueLink ?? UpiPaymentLink.ForShop(settings.UpiId, company.Name);
                            if (link != null)
                            {
                                // The caption says which of the two links the code carries.
                                col.Item().PaddingTop(6).Text(dueLink != null ? "Scan to pay the balance due" : "Pay by UPI · " + settings.UpiId).FontSize(8).Bold();
                                // The image is placed in an 80 by 80 point box.
                                col.Item().Width(80).Height(80).Image(UpiPaymentLink.Png(link, 6));
                            }
                        }
                        if (challan != null)
                            col.Item().PaddingTop(6).Text("Not a tax invoice. No GST is charged by this challan — tax applies when these goods are billed.").FontSize(8).Bold();
                        if (!string.IsNullOrWhiteSpace(company.InvoiceTerms)) col.Item().PaddingTop(8).Text(company.InvoiceTerms).FontSize(8);
                    });

                    // The footer repeats on every physical page, so each challan copy carries its
                    // own signature block.
                    page.Footer().Column(col =>
                    {
                        col.Item().PaddingTop(20).AlignRight().Text("For " + company.Name);
                        col.Item().PaddingTop(24).AlignRight().Text("Authorised Signatory");
                        col.Item().AlignCenter().Text("This is a computer-generated " + (challan == null ? "invoice" : "delivery challan") + ".").FontSize(7).FontColor(Colors.Grey.Medium);
                    });
                });
            }
        });

    /// <summary>
    /// Both layouts print this, and it returns CurrentAmountDue unchanged.
    /// </summary>
    private static decimal BalanceDue(SalesInvoice inv)
        => CurrentAmountDue(inv);

    /// <summary>
    /// Cancelled bills owe nothing. Saved bills ask SettlementService, so payments recorded after
    /// billing count. Otherwise the bill's own figures are used with a floor of zero: grand total
    /// 1180 with 1500 paid now gives 0, not -320.
    /// </summary>
    internal static decimal CurrentAmountDue(SalesInvoice invoice)
    {
        if (invoice.Status == InvoiceStatus.Cancelled) return 0;
        // The service is optional, so a saved bill with no service registered also falls through
        // to the bill-figure calculation.
        if (invoice.Id > 0 && Program.Services?.GetService<SettlementService>() is { } settlements)
            return settlements.SalesAmountDue(invoice.Id);
        return Math.Max(0, invoice.GrandTotal - invoice.PaidNowAmount);
    }

    /// <summary>Title of a sales document in its current invoice mode (TAX INVOICE / BILL OF SUPPLY / INVOICE).</summary>
    public static string SalesDocumentTitle(SalesInvoice invoice, Company company)
        => SalesDocumentTitle(invoice.GstSchemeSnapshot);

    /// <summary>
    /// Only Composition and Unregistered get their own titles; every other scheme value prints TAX
    /// INVOICE.
    /// </summary>
    public static string SalesDocumentTitle(GstScheme scheme) => scheme switch
    {
        GstScheme.Composition => "BILL OF SUPPLY",
        GstScheme.Unregistered => "INVOICE",
        _ => "TAX INVOICE"
    };

    /// <summary>The statutory note a non-regular-scheme bill must carry — or <see langword="null"/> for a REGULAR bill.</summary>
    internal static string? SalesTaxNotice(SalesInvoice invoice) => invoice.GstSchemeSnapshot switch
    {
        GstScheme.Composition => "Composition taxable person, not eligible to collect tax on supplies.",
        GstScheme.Unregistered => "GST not charged — supplier is not GST-registered.",
        _ => null
    };

    // ---------- Print preview (renders to PNG) ----------
    private static List<byte[]> Pages(Document doc) => doc.GenerateImages(new ImageGenerationSettings
    {
        ImageFormat = ImageFormat.Png,
        RasterDpi = 144
    }).ToList();

    /// <summary>
    /// The preview always uses the QuestPDF layout and never tries the HTML renderer that Generate
    /// prefers. It passes the same cancellation and correction inputs.
    /// </summary>
    public static List<byte[]> RenderSalesPreview(SalesInvoice inv, Company company)
        => Pages(BuildFrom(inv, company, SalesDocumentTitle(inv, company), cancelled: inv.Status == InvoiceStatus.Cancelled,
            correction: CorrectionNote.For(inv), replacedBy: CorrectionNote.ReplacedBy(inv)));

    /// <summary>
    /// Purchase bills reuse the sales layout through Adapt, so the supplier appears in the Bill To
    /// box.
    /// </summary>
    public static List<byte[]> RenderPurchasePreview(PurchaseInvoice inv, Company company)
        => Pages(BuildFrom(Adapt(inv), company, "PURCHASE INVOICE"));

    /// <summary>
    /// againstRef, when given, prints as the bold reference line under the date.
    /// </summary>
    public static List<byte[]> RenderCreditNotePreview(CreditNote note, Company company, string? againstRef = null)
        => Pages(BuildFrom(Adapt(note), company, "CREDIT NOTE · SALES RETURN", againstRef));

    /// <summary>Receipt / Payment voucher — A5 print; returns the temp file path.</summary>
    public static string GenerateVoucherAndOpen(string title, Company company, string number, DateTime date, string partyOrLedger, decimal amount, string mode, string refNo, string narration)
    {
        // The file is named from the voucher number with slashes made hyphens, so a voucher number
        // always gives the same temp file name.
        var path = Path.Combine(Path.GetTempPath(), "Voucher_" + number.Replace('/', '-') + ".pdf");
        GenerateVoucher(title, company, number, date, partyOrLedger, amount, mode, refNo, narration, path);
        // The voucher title is passed where other print calls pass a document kind such as Bill.
        DesktopPrintJob.PrintPdf(() => path, title);
        return path;
    }

    /// <summary>Render a voucher PDF to the given path.</summary>
    public static string GenerateVoucher(string title, Company company, string number, DateTime date, string partyOrLedger,
        decimal amount, string mode, string refNo, string narration, string path)
    {
        // One fixed A5 page with no copy loop, watermark or item table; every value comes from the
        // parameters.
        Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A5);          // half page — vouchers are small, forms are not
            page.Margin(24);
            page.DefaultTextStyle(t => t.FontSize(10));

            page.Header().Column(col =>
            {
                col.Item().AlignCenter().Text(company.Name).Bold().FontSize(14);
                if (!string.IsNullOrWhiteSpace(company.Address)) col.Item().AlignCenter().Text(company.Address).FontSize(8);
                if (!string.IsNullOrWhiteSpace(company.Phone)) col.Item().AlignCenter().Text("Ph: " + company.Phone).FontSize(8);
                col.Item().PaddingTop(6).AlignCenter().Text(title).Bold().FontSize(12);
                col.Item().PaddingVertical(4).LineHorizontal(0.8f);
            });
            page.Content().PaddingVertical(10).Column(col =>
            {
                // Every field is a two-column row with a fixed 130-point label column and a value
                // column that takes the rest.
                void Row(string label, string value) => col.Item().PaddingVertical(3).Row(r =>
                {
                    r.ConstantItem(130).Text(label).SemiBold();
                    r.RelativeItem().Text(value);
                });
                Row("Voucher No:", number);
                Row("Date:", date.ToString("dd-MM-yyyy"));
                Row("Account:", partyOrLedger);
                Row("Amount:", "₹ " + amount.ToString("N2"));
                // The words are built from the amount here, so they always match the figure
                // printed above them.
                Row("In Words:", AmountInWords.ToRupees(amount));
                Row("Mode:", mode);
                // Reference and note rows are left out when blank; all the other rows always
                // print, even if their value is empty.
                if (!string.IsNullOrWhiteSpace(refNo)) Row("Reference:", refNo);
                if (!string.IsNullOrWhiteSpace(narration)) Row("Note:", narration);
            });
            page.Footer().Row(r =>
            {
                r.RelativeItem().Column(c => c.Item().PaddingTop(26).Text("Received / Paid By"));
                r.RelativeItem().AlignRight().Column(c => c.Item().PaddingTop(26).Text("Authorised Signatory"));
            });
        })).GeneratePdf(path);
        return path;
    }

    /// <summary>
    /// Prices a sales order the way a bill would, so it prints in the A4 layout with tax columns
    /// filled. Tax applies only when the company is on the regular scheme and the item has a tax
    /// slab. Intra- or inter-state is decided by comparing the company's state with the party's.
    /// </summary>
    private static SalesInvoice Adapt(SalesOrder order, Company company)
    {
        // A party with no state code is compared using the company's own code, and a missing
        // company code becomes an empty string.
        var intra = TaxRules.Determine(company.StateCode ?? "", order.Party?.StateCode ?? company.StateCode ?? "") == TaxType.IntraState;
        var lines = order.Items.Select(l =>
        {
            // Same tax figures billing itself produces, so an order reprints in the same A4 style as a bill.
            var slab = l.Item?.TaxSlab;
            // IGST rate plus cess forms the full percentage, which is later halved into CGST and
            // SGST when intra-state. Cess therefore sits inside the GST columns, and TotalCess
            // stays unset.
            decimal taxPct = slab is null || company.GstScheme != GstScheme.Regular ? 0 : slab.IgstRate + slab.CessRate;
            // Example: 2 units at 590 with a 10% discount give gross 1180, discount 118, and a
            // line net of 1062.
            var gross = l.Quantity * l.Rate;
            var lineNet = Rounding.Money(gross - Rounding.Money(gross * l.DiscountPercent / 100));
            // An inclusive rate matters only when tax applies; at 0% the net is used as the
            // taxable value.
            var inclusive = l.Item?.SalePriceTaxMode == Meltedex.Billing.Core.SalePriceTaxMode.Inclusive && taxPct > 0;
            // Takes tax out of an inclusive net: 1062 at 18% gives 1062 × 100 / 118 = 900 taxable.
            var taxable = inclusive ? Rounding.Money(lineNet * 100 / (100 + taxPct)) : lineNet;
            // Tax is worked out on the taxable value: 900 × 18 / 100 = 162, so the line total is
            // 900 + 162 = 1062.
            var tax = Rounding.Money(taxable * taxPct / 100);
            // When intra-state, CGST gets the rounded half and SGST gets what is left of the tax,
            // so the pair always adds back to the line tax exactly.
            return new SalesInvoiceItem
            {
                Item = l.Item, HsnCode = l.Item?.HsnCode, Quantity = l.Quantity, Rate = l.Rate,
                DisplayQuantity = l.DisplayQuantity, DisplayUnit = l.DisplayUnit, DisplayRate = l.DisplayRate,
                DisplayMrp = l.DisplayMrp, BaseUnitsPerDisplayUnit = l.BaseUnitsPerDisplayUnit,
                DiscountPercent = l.DiscountPercent, DiscountAmount = l.DiscountAmount,
                SalePriceTaxMode = l.Item?.SalePriceTaxMode ?? Meltedex.Billing.Core.SalePriceTaxMode.Exclusive,
                Taxable = taxable,
                CgstRate = intra ? taxPct / 2 : 0, SgstRate = intra ? taxPct / 2 : 0, IgstRate = intra ? 0 : taxPct,
                CgstAmount = intra ? Rounding.Money(tax / 2) : 0,
                SgstAmount = intra ? Rounding.Money(tax - Rounding.Money(tax / 2)) : 0,
                IgstAmount = intra ? 0 : tax,
                LineTotal = Rounding.Money(taxable + tax)
            };
        }).ToList();
        // Header totals are sums of already rounded line values, so the header and the lines agree
        // to the paisa.
        var taxable2 = Rounding.Money(lines.Sum(i => i.Taxable));
        var cgst2 = Rounding.Money(lines.Sum(i => i.CgstAmount));
        var sgst2 = Rounding.Money(lines.Sum(i => i.SgstAmount));
        var igst2 = Rounding.Money(lines.Sum(i => i.IgstAmount));
        // No round-off or bill discount is applied. The grand total is taxable plus the three tax
        // totals, and the amount in words is built from it.
        var raiseSubtotal = Rounding.Money(taxable2 + cgst2 + sgst2 + igst2);
        // Id stays 0, so the printed document has no UPI code, and any amount due uses the
        // bill-figure calculation instead of a settlement lookup.
        return new SalesInvoice
        {
            InvoiceNumber = order.OrderNumber, InvoiceDate = order.OrderDate,
            Party = order.Party, BillingAddress = order.Party?.Address,
            IsCredit = true, Narration = order.Narration,
            GstSchemeSnapshot = company.GstScheme,
            TotalTaxable = taxable2, TotalCgst = cgst2,
            TotalSgst = sgst2, TotalIgst = igst2, TaxType = intra ? TaxType.IntraState : TaxType.InterState,
            PlaceOfSupplyStateCode = order.Party?.StateCode ?? company.StateCode,
            GrandTotal = raiseSubtotal, AmountInWords = AmountInWords.ToRupees(raiseSubtotal),
            Items = lines
        };
    }

    /// <summary>
    /// Purchase orders carry no tax here. Each line's taxable value and total are quantity × rate,
    /// so 3 × 45.50 = 136.50, and the grand total is their sum.
    /// </summary>
    private static SalesInvoice Adapt(PurchaseOrder order)
    {
        var lines = order.Items.Select(l => new SalesInvoiceItem
        {
            Item = l.Item, HsnCode = l.Item?.HsnCode, Quantity = l.Quantity, Rate = l.Rate,
            DisplayQuantity = l.DisplayQuantity, DisplayUnit = l.DisplayUnit, DisplayRate = l.DisplayRate,
            DisplayMrp = l.DisplayMrp, BaseUnitsPerDisplayUnit = l.BaseUnitsPerDisplayUnit,
            Taxable = Rounding.Money(l.Quantity * l.Rate),
            LineTotal = Rounding.Money(l.Quantity * l.Rate)
        }).ToList();
        var taxable3 = Rounding.Money(lines.Sum(i => i.LineTotal));
        return new SalesInvoice
        {
            InvoiceNumber = order.OrderNumber, InvoiceDate = order.OrderDate,
            Party = order.Party, BillingAddress = order.Party?.Address,
            IsCredit = true, Narration = order.Narration,
            TotalTaxable = taxable3, GrandTotal = taxable3, AmountInWords = AmountInWords.ToRupees(taxable3),
            Items = lines
        };
    }

    /// <summary>
    /// Every kind other than quotation or challan prints as SALES ORDER.
    /// </summary>
    public static string OrderDocumentTitle(SalesOrder order) => order.Kind switch
    {
        SalesOrderKind.Quotation => "QUOTATION",
        SalesOrderKind.DeliveryChallan => "DELIVERY CHALLAN",
        _ => "SALES ORDER"
    };

    public static string PurchaseOrderTitle(PurchaseOrder order) => "PURCHASE ORDER";

    /// <summary>Studio HTML payload for a sales/purchase order, built from the same typed adapter the PDF uses.</summary>
    public static string OrderStudioPayload(SalesOrder order, Company company)
        => HtmlInvoicePdf.BuildPayload(Adapt(order, company), company, OrderDocumentTitle(order));

    /// <summary>
    /// Both payload builders give HtmlInvoicePdf the same adapted record the A4 builder uses, so
    /// the HTML and PDF figures come from one calculation.
    /// </summary>
    public static string PurchaseOrderStudioPayload(PurchaseOrder order, Company company)
        => HtmlInvoicePdf.BuildPayload(Adapt(order), company, PurchaseOrderTitle(order));

    /// <summary>
    /// Orders go straight to the QuestPDF layout. A challan-kind order gets three labelled copies
    /// through ChallanOf.
    /// </summary>
    public static string GenerateSalesOrder(SalesOrder order, Company company, string path)
    {
        BuildFrom(Adapt(order, company), company, OrderDocumentTitle(order), challan: ChallanOf(order)).GeneratePdf(path);
        return path;
    }

    /// <summary>
    /// Only ChallanRaise orders carry challan data. For every other kind this is null, and
    /// BuildFrom prints one unlabelled copy.
    /// </summary>
    private static ChallanPrint? ChallanOf(SalesOrder order) =>
        order.Kind == SalesOrderKind.DeliveryChallan
            ? new ChallanPrint(ChallanPurpose(order.ChallanReason), order.VehicleNumber)
            : null;

    /// <summary>
    /// A missing reason and any reason not listed both print as Other.
    /// </summary>
    private static string ChallanPurpose(DeliveryChallanReason? reason) => reason switch
    {
        DeliveryChallanReason.JobWork => "Job work · जॉब वर्क",
        DeliveryChallanReason.OnApproval => "Goods on approval · अप्रूवल पर",
        null => "Other · अन्य",
        _ => "Other · अन्य"
    };

    /// <summary>
    /// Purchase orders pass no challan data, so they print as a single copy.
    /// </summary>
    public static string GeneratePurchaseOrder(PurchaseOrder order, Company company, string path)
    {
        BuildFrom(Adapt(order), company, PurchaseOrderTitle(order)).GeneratePdf(path);
        return path;
    }

    public static List<byte[]> RenderSalesOrderPreview(SalesOrder order, Company company)
        => Pages(BuildFrom(Adapt(order, company), company, OrderDocumentTitle(order), challan: ChallanOf(order)));

    public static List<byte[]> RenderPurchaseOrderPreview(PurchaseOrder order, Company company)
        => Pages(BuildFrom(Adapt(order), company, PurchaseOrderTitle(order)));

    /// <summary>Sales return (credit) — renders PDF and prints.</summary>
    public static string GenerateCreditNoteAndOpen(CreditNote note, Company company, string? againstRef = null)
    {
        // Return files go to the temp folder, named from the note number with slashes replaced by
        // hyphens.
        var path = Path.Combine(Path.GetTempPath(), $"Return_{note.NoteNumber.Replace('/', '-')}.pdf");
        GenerateCreditNote(note, company, path, againstRef);
        DesktopPrintJob.PrintPdf(() => path, "Sales return");
        return path;
    }

    /// <summary>
    /// Credit notes skip the HTML route and are drawn directly with the A4 layout.
    /// </summary>
    public static string GenerateCreditNote(CreditNote note, Company company, string path, string? againstRef = null)
    {
        BuildFrom(Adapt(note), company, "CREDIT NOTE · SALES RETURN", againstRef).GeneratePdf(path);
        return path;
    }

    /// <summary>
    /// Copies the credit note's stored totals and lines unchanged, with no recalculation, into a
    /// bill-shaped record. Id and Status are not set, so it prints without cancellation marks or a
    /// UPI code.
    /// </summary>
    private static SalesInvoice Adapt(CreditNote n) => new()
    {
        InvoiceNumber = n.NoteNumber, InvoiceDate = n.NoteDate, Party = n.Party, BillingAddress = n.Party?.Address,
        PlaceOfSupplyStateCode = n.PlaceOfSupplyStateCode, IsCredit = true, TaxType = n.TaxType, GstSchemeSnapshot = n.GstSchemeSnapshot,
        CompositionCategorySnapshot = n.CompositionCategorySnapshot,
        FirmGstinSnapshot = n.FirmGstinSnapshot,
        TotalTaxable = n.TotalTaxable, TotalCgst = n.TotalCgst, TotalSgst = n.TotalSgst, TotalIgst = n.TotalIgst,
        TotalCess = n.TotalCess,
        BillDiscount = n.BillDiscount,
        RoundOff = n.RoundOff, GrandTotal = n.GrandTotal, AmountInWords = n.AmountInWords, Narration = n.Narration,
        Items = n.Items.Select(l => new SalesInvoiceItem
        {
            Item = l.Item, HsnCode = l.HsnCode, Quantity = l.Quantity, Rate = l.Rate,
            DisplayQuantity = l.DisplayQuantity, DisplayUnit = l.DisplayUnit, DisplayRate = l.DisplayRate,
            DisplayMrp = l.DisplayMrp, BaseUnitsPerDisplayUnit = l.BaseUnitsPerDisplayUnit,
            // Batch and serials must survive the adapter, or the print and preview of a credit note would lose them.
            BatchNumber = l.BatchNumber, BatchExpiry = l.BatchExpiry, PendingSerials = l.PendingSerials,
            SalePriceTaxMode = l.SalePriceTaxMode,
            Taxable = l.Taxable, CgstRate = l.CgstRate, SgstRate = l.SgstRate, IgstRate = l.IgstRate, CessRate = l.CessRate,
            CgstAmount = l.CgstAmount, SgstAmount = l.SgstAmount, IgstAmount = l.IgstAmount, CessAmount = l.CessAmount,
            LineTotal = l.LineTotal
        }).ToList()
    };

    /// <summary>Debit note (purchase return) — renders PDF and prints.</summary>
    public static string GenerateDebitNoteAndOpen(DebitNote note, Company company, string? againstRef = null)
    {
        // Purchase-return files go to the temp folder, named from the note number with slashes
        // replaced by hyphens.
        var path = Path.Combine(Path.GetTempPath(), $"PurchaseReturn_{note.NoteNumber.Replace('/', '-')}.pdf");
        GenerateDebitNote(note, company, path, againstRef);
        DesktopPrintJob.PrintPdf(() => path, "Purchase return");
        return path;
    }

    public static string GenerateDebitNote(DebitNote note, Company company, string path, string? againstRef = null)
    {
        BuildFrom(Adapt(note), company, "DEBIT NOTE · PURCHASE RETURN", againstRef).GeneratePdf(path);
        return path;
    }

    /// <summary>
    /// Same document as the PDF path, rendered as 144 DPI PNG pages for preview.
    /// </summary>
    public static List<byte[]> RenderDebitNotePreview(DebitNote note, Company company, string? againstRef = null)
        => Pages(BuildFrom(Adapt(note), company, "DEBIT NOTE · PURCHASE RETURN", againstRef));

    /// <summary>
    /// Copies the debit note's stored totals and lines unchanged. Of the line extras, only batch
    /// number and expiry are carried, and scheme and firm GSTIN stay at their default values.
    /// </summary>
    private static SalesInvoice Adapt(DebitNote n) => new()
    {
        InvoiceNumber = n.NoteNumber, InvoiceDate = n.NoteDate, Party = n.Party, BillingAddress = n.Party?.Address,
        PlaceOfSupplyStateCode = n.PlaceOfSupplyStateCode, IsCredit = true, TaxType = n.TaxType,
        TotalTaxable = n.TotalTaxable, TotalCgst = n.TotalCgst, TotalSgst = n.TotalSgst, TotalIgst = n.TotalIgst,
        TotalCess = n.TotalCess,
        RoundOff = n.RoundOff, GrandTotal = n.GrandTotal, AmountInWords = n.AmountInWords, Narration = n.Narration,
        Items = n.Items.Select(l => new SalesInvoiceItem
        {
            Item = l.Item, HsnCode = l.HsnCode, Quantity = l.Quantity, Rate = l.Rate,
            DisplayQuantity = l.DisplayQuantity, DisplayUnit = l.DisplayUnit, DisplayRate = l.DisplayRate,
            DisplayMrp = l.DisplayMrp, BaseUnitsPerDisplayUnit = l.BaseUnitsPerDisplayUnit,
            BatchNumber = l.BatchNumber, BatchExpiry = l.BatchExpiry,
            Taxable = l.Taxable, CgstRate = l.CgstRate, SgstRate = l.SgstRate, IgstRate = l.IgstRate, CessRate = l.CessRate,
            CgstAmount = l.CgstAmount, SgstAmount = l.SgstAmount, IgstAmount = l.IgstAmount, CessAmount = l.CessAmount,
            LineTotal = l.LineTotal
        }).ToList()
    };

    /// <summary>
    /// Writes the file with the A4 layout and then prints it; purchase bills never try the HTML
    /// route.
    /// </summary>
    public static string GeneratePurchaseAndOpen(PurchaseInvoice inv, Company company)
    {
        var path = Path.Combine(Path.GetTempPath(), $"Purchase_{inv.InvoiceNumber.Replace('/', '-')}.pdf");
        BuildFrom(Adapt(inv), company, "PURCHASE INVOICE").GeneratePdf(path);

        DesktopPrintJob.PrintPdf(() => path, "Purchase invoice");
        return path;
    }

    /// <summary>Render a purchase invoice to a path.</summary>
    public static string GeneratePurchase(PurchaseInvoice inv, Company company, string path)
    {
        BuildFrom(Adapt(inv), company, "PURCHASE INVOICE").GeneratePdf(path);
        return path;
    }

    /// <summary>
    /// Render a thermal (e.g., 80mm) receipt and open it.
    /// </summary>
    public static string GenerateThermalAndOpen(SalesInvoice inv, Company company, bool testDocument = false)
    {
        // The receipt is opened with the shell's default handler for PDF files instead of being
        // sent to DesktopPrintJob.
        var path = Path.Combine(Path.GetTempPath(), $"Receipt_{inv.InvoiceNumber.Replace('/', '-')}.pdf");
        GenerateThermal(inv, company, path, testDocument);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        return path;
    }

    /// <summary>Render a thermal receipt (e.g., 80mm) to a path.</summary>
    public static string GenerateThermal(SalesInvoice inv, Company company, string path, bool testDocument = false)
    {
        var templateSettings = InvoiceTemplateSettings.For(company);
        var widthMm = templateSettings.SafeThermalPaperWidthMm;
        var template = templateSettings.SafeThermalTemplateId;
        // The template id controls the look. thermal-compact tightens separators and drops the gap
        // after each item; thermal-bold puts the shop name and the bold totals on black bands with
        // white text. Any other id gets the standard look.
        bool compact = template == "thermal-compact";
        bool bold = template == "thermal-bold";
        // Paper 60 mm wide or less counts as narrow and gets 3 mm margins and 7-point body text;
        // wider paper gets 4 mm and 8 points.
        bool narrow = widthMm <= 60;
        int marginMm = narrow ? 3 : 4;
        float bodySize = narrow ? 7f : 8f;

        Document.Create(doc => doc.Page(page =>
        {
            // ContinuousSize fixes the width and lets the page grow as long as its content, so the
            // receipt comes out as one long page.
            page.ContinuousSize(widthMm, Unit.Millimetre);
            page.Margin(marginMm, Unit.Millimetre);
            page.DefaultTextStyle(t => t.FontSize(bodySize));

            page.Content().Column(col =>
            {
                if (testDocument)
                    col.Item().Border(2).BorderColor(Colors.Red.Medium).Padding(3).AlignCenter()
                        .Text("TEST — NOT A BILL").Bold().FontSize(narrow ? 10 : 12).FontColor(Colors.Red.Medium);

                // Shop name (top, centered, a little larger)
                var name = col.Item();
                // Background and padding are applied before the text is added, so on the bold
                // template the black band wraps the name.
                if (bold) name = name.Background(Colors.Black).Padding(4);
                var title = name.AlignCenter().Text(company.Name).Bold().FontSize(narrow ? 10 : 11);
                // The colour is set on the text descriptor after it is created, so only the bold
                // template turns the name white.
                if (bold) title.FontColor(Colors.White);
                if (!string.IsNullOrWhiteSpace(company.Address)) col.Item().AlignCenter().Text(company.Address).FontSize(7);
                if (!string.IsNullOrWhiteSpace(company.Phone)) col.Item().AlignCenter().Text("Ph: " + company.Phone).FontSize(7);
                var thermalGstin = FirmGstIdentity.ForPrint(inv.GstSchemeSnapshot, inv.FirmGstinSnapshot, company);
                if (!string.IsNullOrWhiteSpace(thermalGstin)) col.Item().AlignCenter().Text("GSTIN: " + thermalGstin).FontSize(7);
                col.Item().AlignCenter().Text(SalesDocumentTitle(inv, company)).Bold().FontSize(narrow ? 7 : 8);
                // Receipts mark cancellation with banner text only; there is no foreground
                // watermark as on A4.
                if (inv.Status == InvoiceStatus.Cancelled)
                    col.Item().AlignCenter().PaddingTop(2).Text("*** CANCELLED / रद्द ***").Bold().FontSize(11).FontColor(Colors.Red.Medium);
                var replacement = CorrectionNote.ReplacedBy(inv);
                if (replacement != null)
                    col.Item().AlignCenter().Text("Replaced by " + replacement).Bold().FontSize(8);
                var corrected = CorrectionNote.For(inv);
                if (corrected != null)
                {
                    col.Item().AlignCenter().Text(corrected.Headline).Bold().FontSize(8);
                    // The rupee sign is replaced with Rs only in this sentence; amounts elsewhere
                    // on the receipt keep the ₹ sign.
                    col.Item().AlignCenter().Text(corrected.Sentence.Replace("₹", "Rs ")).FontSize(6.5f);
                }
                col.Item().PaddingVertical(compact ? 1 : 3).LineHorizontal(0.5f);

                // Bill no + date (prominent)
                col.Item().Row(r =>
                {
                    r.RelativeItem().Text("Bill: " + inv.InvoiceNumber).Bold();
                    r.RelativeItem().AlignRight().Text(inv.InvoiceDate.ToString("dd-MM-yyyy"));
                });
                // The name line appears only when ReceiptPrinter.ShouldPrintCustomerName allows it
                // for this party.
                if (ReceiptPrinter.ShouldPrintCustomerName(inv.Party))
                    col.Item().Text("Customer / ग्राहक: " + inv.Party!.Name);
                col.Item().PaddingVertical(compact ? 1 : 3).LineHorizontal(0.5f);

                // Items (item name + qty×rate -> total)
                bool billDiscountApart = PriceModeDisplay.ShowsBillDiscountSeparately(inv);
                // billDiscountApart controls two things together: the amount shown on each line,
                // and whether the totals open with Sub total and Bill discount rows.
                foreach (var line in inv.Items)
                {
                    col.Item().Text(line.Item?.ItemName ?? "").Bold();
                    var details = PriceModeDisplay.PharmaDetails(line);
                    if (details.Length > 0) col.Item().Text("  " + details).FontSize(6.5f);
                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Text("  " + PriceModeDisplay.QtyRate(line));
                        // The shown amount follows the same flag as the totals block below, so the
                        // lines add up to whichever first total is printed.
                        r.RelativeItem().AlignRight().Text("₹ " + PriceModeDisplay.ShownAmount(line, billDiscountApart).ToString("0.00"));
                    });
                    // A null result means the line has no discount note.
                    var lineDiscount = PriceModeDisplay.LineDiscount(line);
                    if (lineDiscount != null)
                        col.Item().Text("  " + lineDiscount).FontSize(6.5f);
                    if (!compact) col.Item().PaddingBottom(1);
                }
                col.Item().PaddingVertical(compact ? 1 : 3).LineHorizontal(0.5f);

                // Totals
                void Total(string label, decimal amt, bool bold = false)
                {
                    // Zero rows are dropped unless bold. TOTAL and DUE are passed as bold, so they
                    // print even at zero: a fully paid bill shows DUE ₹ 0.00.
                    if (amt == 0 && !bold) return;
                    var row = col.Item();
                    if (bold && template == "thermal-bold")
                        row = row.Background(Colors.Black).Padding(4);
                    row.Row(r =>
                    {
                        var lbl = r.RelativeItem().Text(label);
                        // Negative amounts put the minus before the rupee sign: -500 prints as -₹
                        // 500.00.
                        var val = r.RelativeItem().AlignRight().Text((amt < 0 ? "-₹ " : "₹ ") + Math.Abs(amt).ToString("N2"));
                        if (bold)
                        {
                            lbl.Bold().FontSize(narrow ? 9 : 11);
                            val.Bold().FontSize(narrow ? 9 : 11);
                            if (template == "thermal-bold")
                            {
                                lbl.FontColor(Colors.White);
                                val.FontColor(Colors.White);
                            }
                        }
                    });
                }
                // When the discount is shown separately, it is passed negated so it prints as a
                // deduction, and the included-above row further down is skipped; otherwise only
                // that later row can appear.
                if (billDiscountApart)
                {
                    Total("Sub total", PriceModeDisplay.SubTotal(inv));
                    Total("Bill discount", -inv.BillDiscount);
                }
                Total("Taxable", inv.TotalTaxable);
                Total("CGST", inv.TotalCgst);
                Total("SGST", inv.TotalSgst);
                Total("IGST", inv.TotalIgst);
                Total("Cess", inv.TotalCess);
                if (!billDiscountApart) Total("Bill discount (included above)", inv.BillDiscount);
                Total("Round Off", inv.RoundOff);
                Total("TOTAL", inv.GrandTotal, bold: true);
                if (InvoicePaymentDisplay.ShowBreakdown(inv))
                {
                    foreach (var pt in InvoicePaymentDisplay.Parts(inv))
                        Total("Paid (" + InvoicePaymentDisplay.Label(pt.Mode) + ") · दिया", pt.Amount);
                    // DUE uses the same amount-due lookup as the A4 balance line.
                    Total("DUE · बाकी", BalanceDue(inv), bold: true);
                }
                {
                    // Same scheme notice as on the A4 bill, in a smaller size.
                    var taxNotice = SalesTaxNotice(inv);
                    if (taxNotice != null)
                        col.Item().PaddingTop(3).Text(taxNotice).Bold().FontSize(7);
                }

                col.Item().PaddingVertical(compact ? 1 : 3).LineHorizontal(0.5f);
                col.Item().AlignCenter().Text("Thank You! Visit Again").FontSize(8);
                col.Item().AlignCenter().Text("धन्यवाद! फिर आइए").FontSize(8);
                // Test receipts carry the marker at both the top and the bottom of the roll.
                if (testDocument)
                    col.Item().PaddingTop(3).AlignCenter().Text("TEST — NOT A BILL").Bold().FontSize(narrow ? 9 : 11).FontColor(Colors.Red.Medium);
            });
        })).GeneratePdf(path);
        return path;
    }

    /// <summary>
    /// Maps a purchase bill into the bill shape, including payment mode, paid-now amount and
    /// payment parts, which the payment section of the A4 layout reads. Each part is copied into a
    /// new InvoicePaymentPart. With Id 0, any balance printed for it is grand total minus paid now,
    /// with a floor of zero.
    /// </summary>
    private static SalesInvoice Adapt(PurchaseInvoice p) => new()
    {
        InvoiceNumber = p.InvoiceNumber, InvoiceDate = p.InvoiceDate, Party = p.Party, BillingAddress = p.Party?.Address,
        PlaceOfSupplyStateCode = p.PlaceOfSupplyStateCode, IsCredit = p.IsCredit, PaymentMode = p.PaymentMode,
        PaidNowAmount = p.PaidNowAmount, TaxType = p.TaxType,
        PaymentParts = p.PaymentParts.Select(x => new InvoicePaymentPart { PaymentMode = x.PaymentMode, Amount = x.Amount }).ToList(),
        TotalTaxable = p.TotalTaxable, TotalCgst = p.TotalCgst, TotalSgst = p.TotalSgst, TotalIgst = p.TotalIgst,
        TotalCess = p.TotalCess,
        RoundOff = p.RoundOff, GrandTotal = p.GrandTotal, AmountInWords = p.AmountInWords,
        Items = p.Items.Select(l => new SalesInvoiceItem
        {
            Item = l.Item, HsnCode = l.HsnCode, Quantity = l.Quantity, Rate = l.Rate,
            DisplayQuantity = l.DisplayQuantity, DisplayUnit = l.DisplayUnit, DisplayRate = l.DisplayRate,
            DisplayMrp = l.DisplayMrp, BaseUnitsPerDisplayUnit = l.BaseUnitsPerDisplayUnit,
            BatchNumber = l.BatchNumber, BatchExpiry = l.BatchExpiry,
            Taxable = l.Taxable, CgstRate = l.CgstRate, SgstRate = l.SgstRate, IgstRate = l.IgstRate, CessRate = l.CessRate,
            CgstAmount = l.CgstAmount, SgstAmount = l.SgstAmount, IgstAmount = l.IgstAmount, CessAmount = l.CessAmount,
            LineTotal = l.LineTotal
        }).ToList()
    };
}
