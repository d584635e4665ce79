/*
 * Validates an automatically extracted purchase bill and returns a review state with a list of
 * coded issues. Each issue is an error or a warning, tied to a field and sometimes to a 1-based
 * line number. Validate runs the checks in a fixed order: header fields, each line through
 * ValidateLine, pages through CheckPages, and whole-bill row arithmetic through CheckRows unless
 * several invoices are suspected. It then parses the header amounts and reconciles tax and totals.
 * Every check appends to one shared issues list, and PurchaseBillRowSelection decides which rows
 * count as selected or still pending. The static helpers at the end read money, dates, expiry
 * labels, booleans and percentages from free text for all of these checks.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services.LocalAi;

public sealed partial class PurchaseBillExtractionValidator
{
    /// <summary>
    /// Largest difference, in either direction, that the header-level reconciliations accept before
    /// reporting a total as not adding up.
    /// </summary>
    private static readonly decimal ReconciliationTolerance = 0.01m;

    /// <summary>
    /// Collects every finding rather than stopping at the first one, then derives the state from
    /// severities. The local Issue and Warning helpers append to the issues list declared below.
    /// ParseAmount also reports through them, so parsing a header amount can itself add an issue.
    /// </summary>
    public PurchaseExtractionValidationResult Validate(ExtractedPurchaseBill bill, PurchaseExtractionValidationContext context)
    {
        ArgumentNullException.ThrowIfNull(bill);
        ArgumentNullException.ThrowIfNull(context);

        var issues = new List<ExtractionValidationIssue>();

        if (bill.MultipleInvoicesSuspected)
        {
            // The document is still validated field by field, but this flag later switches off the
            // row checks and all total reconciliations.
            Issue("multiple_invoices_suspected", "Document");
        }

        // Either a name or a GSTIN is enough to identify the supplier, and only both being blank
        // is an error.
        if (string.IsNullOrWhiteSpace(bill.SupplierName) && string.IsNullOrWhiteSpace(bill.SupplierGstin))
        {
            Issue("supplier_identity_missing", "Supplier");
        }

        // Upper-casing before the format check lets a GSTIN read in lower case pass, and the same
        // normalized value is reused below to pick the supplier state.
        var normalizedGstin = CleanOrNull(bill.SupplierGstin)?.ToUpperInvariant();
        if (normalizedGstin is not null)
        {
            // The state comparison only runs for a well-formed GSTIN, so a malformed one yields a
            // single issue rather than two.
            if (!Core.Gstin.IsValidFormat(normalizedGstin))
            {
                Issue("supplier_gstin_invalid", "SupplierGstin");
            }
            else if (!string.IsNullOrWhiteSpace(bill.SupplierStateCode)
                && !string.Equals(Core.Gstin.StateCodeOf(normalizedGstin), bill.SupplierStateCode.Trim(), StringComparison.Ordinal))
            {
                Issue("supplier_gstin_state_mismatch", "SupplierStateCode");
            }
        }

        if (string.IsNullOrWhiteSpace(bill.InvoiceNumber))
        {
            Issue("invoice_number_missing", "InvoiceNumber");
        }

        // Rows still waiting for a decision keep the row-dependent totals
        // from being judged.
        var pendingRows = PurchaseBillRowSelection.PendingDecisions(bill.Lines);
        var allLinesSettled = pendingRows.Count == 0;

        // invoiceDate stays meaningful only when readDate is true, and it is passed on to
        // CheckRows only in that case.
        var readDate = TryDate(bill.InvoiceDate, out var invoiceDate);
        if (readDate)
        {
            // Both bounds are compared as whole dates and are inclusive, so a bill dated on the
            // first or last day of the financial year passes.
            if (invoiceDate < context.FinancialYearStart.Date || invoiceDate > context.FinancialYearEnd.Date)
            {
                Issue("invoice_date_outside_active_financial_year", "InvoiceDate");
            }
        }
        else
        {
            Issue("invoice_date_invalid", "InvoiceDate");
        }

        // A due date is optional and is only checked for format, never against the invoice date.
        if (!string.IsNullOrWhiteSpace(bill.DueDate) && !TryDate(bill.DueDate, out _))
        {
            Issue("due_date_invalid", "DueDate");
        }

        var placeOfSupply = CleanOrNull(bill.PlaceOfSupplyStateCode);
        if (placeOfSupply is not null && !StateCodePattern().IsMatch(placeOfSupply))
        {
            Issue("place_of_supply_invalid", "PlaceOfSupplyStateCode");
        }

        if (!string.IsNullOrWhiteSpace(bill.Currency)
            && !string.Equals(bill.Currency.Trim(), "INR", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(bill.Currency.Trim(), "₹", StringComparison.Ordinal)
            && !string.Equals(bill.Currency.Trim(), "₹", StringComparison.Ordinal))
        {
            Issue("currency_not_inr", "Currency");
        }

        // A blank reverse-charge flag is accepted, and any other text must be one of the words
        // TryBoolean understands.
        if (!string.IsNullOrWhiteSpace(bill.IsReverseCharge) && !TryBoolean(bill.IsReverseCharge, out _))
        {
            Issue("reverse_charge_invalid", "IsReverseCharge");
        }

        if (!string.IsNullOrWhiteSpace(bill.Irn) && !IrnPattern().IsMatch(bill.Irn.Trim()))
        {
            Issue("irn_invalid", "Irn");
        }

        if (!string.IsNullOrWhiteSpace(bill.EwayBillNumber) && !EwayBillPattern().IsMatch(bill.EwayBillNumber.Trim()))
        {
            Issue("eway_bill_number_invalid", "EwayBillNumber");
        }

        // With no lines this is the only line-level finding, because the loop below runs zero
        // times.
        if (bill.Lines.Count == 0)
        {
            Issue("line_items_missing", "Lines");
        }

        for (var index = 0; index < bill.Lines.Count; index++)
        {
            // index + 1 makes line numbers in issues 1-based, matching how rows appear to a
            // reviewer.
            ValidateLine(bill.Lines[index], index + 1, context, issues);
        }

        CheckPages(bill, issues);

        if (!bill.MultipleInvoicesSuspected)
        {
            // A null date makes CheckRows skip the expired-batch check, so an unreadable invoice
            // date never produces expiry warnings.
            CheckRows(bill, issues, pendingRows, readDate ? invoiceDate : null);
        }

        // Taxable value and grand total are required, so ParseAmount warns when they are blank.
        // For example, "TaxableValue" yields the code "taxablevalue_missing". Round-off alone may
        // be negative, and every other amount must be zero or more.
        var taxable = ParseAmount("taxable_value_invalid", "TaxableValue", bill.TaxableValue, optional: false, allowNegative: false);
        var invoiceDiscount = ParseAmount("invoice_discount_invalid", "InvoiceDiscount", bill.InvoiceDiscount, optional: true, allowNegative: false);
        var otherCharges = ParseAmount("other_charges_invalid", "OtherCharges", bill.OtherCharges, optional: true, allowNegative: false);
        var cgstAmount = ParseAmount("cgst_amount_invalid", "CgstAmount", bill.CgstAmount, optional: true, allowNegative: false);
        var sgstAmount = ParseAmount("sgst_amount_invalid", "SgstAmount", bill.SgstAmount, optional: true, allowNegative: false);
        var igstAmount = ParseAmount("igst_amount_invalid", "IgstAmount", bill.IgstAmount, optional: true, allowNegative: false);
        var cessAmount = ParseAmount("cess_amount_invalid", "CessAmount", bill.CessAmount, optional: true, allowNegative: false);
        var roundOff = ParseAmount("round_off_invalid", "RoundOff", bill.RoundOff, optional: true, allowNegative: true);
        var grandTotal = ParseAmount("grand_total_invalid", "GrandTotal", bill.GrandTotal, optional: false, allowNegative: false);

        // A printed tax rate and the tax printed beside it must agree.
        CheckRateAgainstAmount("CGST", bill.CgstRate, cgstAmount, "cgst_rate_amount_mismatch", "CgstAmount");
        CheckRateAgainstAmount("SGST", bill.SgstRate, sgstAmount, "sgst_rate_amount_mismatch", "SgstAmount");
        CheckRateAgainstAmount("IGST", bill.IgstRate, igstAmount, "igst_rate_amount_mismatch", "IgstAmount");

        // The supplier's state comes from the GSTIN when it is well-formed, otherwise from the
        // printed supplier state code. When neither is present, the intra- or inter-state check is
        // skipped.
        var stateSource = normalizedGstin is not null && Core.Gstin.IsValidFormat(normalizedGstin)
            ? Core.Gstin.StateCodeOf(normalizedGstin)
            : CleanOrNull(bill.SupplierStateCode);
        if (stateSource is not null)
        {
            // When the bill prints no place of supply, the company's own state is used in its
            // place.
            var placeOfSupplyState = placeOfSupply ?? context.CompanyStateCode;
            var taxType = TaxRules.Determine(stateSource, placeOfSupplyState);
            // Positive treats null and zero alike, so an IGST column printed as 0.00 on an
            // intra-state bill is not flagged.
            if (taxType == TaxType.IntraState && Positive(igstAmount))
            {
                Issue("intra_state_bill_has_igst", "IgstAmount");
            }

            if (taxType == TaxType.InterState && (Positive(cgstAmount) || Positive(sgstAmount)))
            {
                Issue("inter_state_bill_has_cgst_sgst", "CgstAmount");
            }
        }

        // Discount is subtracted and every other amount is added. For example, taxable 1000,
        // discount 50, other charges 20, CGST 45, SGST 45 and round-off 0.40 must give a grand
        // total of 1060.40, within the tolerance.
        if (taxable is not null && grandTotal is not null)
        {
            // A document holding several invoices reconciles against nothing,
            // so it is not checked here.
            if (Math.Abs(taxable.Value - invoiceDiscount.GetValueOrDefault() + otherCharges.GetValueOrDefault() + cgstAmount.GetValueOrDefault() + sgstAmount.GetValueOrDefault() + igstAmount.GetValueOrDefault() + cessAmount.GetValueOrDefault() + roundOff.GetValueOrDefault() - grandTotal.Value) > ReconciliationTolerance
                && !bill.MultipleInvoicesSuspected)
            {
                Issue("grand_total_does_not_reconcile", "GrandTotal");
            }
        }

        // Only selected rows carry money on the bill, and their amounts are
        // only judged when every row is settled and every selected row has a
        // readable taxable value.
        var selectedLines = PurchaseBillRowSelection.Selected(bill.Lines);
        // Unreadable values are dropped here, so a count equal to selectedLines.Count below means
        // every selected row's taxable value was read.
        var lineTaxableValues = selectedLines
            .Select(line => ParseMoney(line.TaxableValue, allowNegative: false))
            .Where(value => value is not null)
            .Select(value => value!.Value)
            .ToList();
        // With no selected rows, both counts are zero and the sum is zero, so a non-zero bill
        // taxable value is reported.
        if (taxable is not null && lineTaxableValues.Count == selectedLines.Count && !bill.MultipleInvoicesSuspected && allLinesSettled && Math.Abs(lineTaxableValues.Sum() - taxable.Value) > ReconciliationTolerance)
        {
            Issue("line_taxable_total_does_not_reconcile", "TaxableValue");
        }

        // When some taxable values are missing but every line total was read,
        // the line totals must sum to the grand total less discount, other
        // charges and round-off.
        var lineTotalValues = selectedLines
            .Select(line => ParseMoney(line.LineTotal, allowNegative: false))
            .ToList();
        // This check runs only when the taxable-value check above could not run because some
        // selected row lacked a readable taxable value. The two line reconciliations therefore
        // never both apply.
        if (grandTotal is not null && selectedLines.Count > 0 && lineTaxableValues.Count < selectedLines.Count && lineTotalValues.All(value => value is not null)
            && !bill.MultipleInvoicesSuspected && allLinesSettled
            && Math.Abs(lineTotalValues.Sum(value => value!.Value) - (invoiceDiscount.GetValueOrDefault() - otherCharges.GetValueOrDefault() - roundOff.GetValueOrDefault()) - grandTotal.Value) > ReconciliationTolerance)
        {
            Issue("line_amounts_do_not_reconcile", "GrandTotal");
        }

        // Missing header evidence is only a warning, so on its own it leaves the state at
        // CompleteWithWarnings.
        if (bill.Evidence.Count == 0)
        {
            Warning("header_evidence_missing", "Document");
        }

        var hasErrors = issues.Any(issue => issue.Severity == ExtractionIssueSeverity.Error);
        // Any error means NeedsReview. Warnings alone mean CompleteWithWarnings, and an empty list
        // means Complete.
        var state = hasErrors ? ExtractionReviewState.NeedsReview : issues.Count > 0 ? ExtractionReviewState.CompleteWithWarnings : ExtractionReviewState.Complete;
        return new PurchaseExtractionValidationResult(state, issues);

        // Returns null both for blank and for unreadable text. A blank optional amount adds
        // nothing, while an unreadable one always adds an error under the given code.
        decimal? ParseAmount(string code, string field, string? text, bool optional = false, bool allowNegative = false)
        {
            if (IsBlank(text))
            {
                if (!optional)
                {
                    Warning(field.ToLowerInvariant() + "_missing", field);
                }

                return null;
            }

            var value = ParseMoney(text, allowNegative);
            if (value is null)
            {
                Issue(code, field);
            }

            return value;
        }

        // Compares the rate the bill printed with the CGST/SGST/IGST amount
        // printed beside it, against the bill's taxable value.
        void CheckRateAgainstAmount(string label, string? rateText, decimal? amount, string code, string field)
        {
            // Nothing is compared when the taxable value or the amount could not be read, the rate
            // is blank or unreadable, or the rate is outside 0 to 100.
            if (taxable is null || amount is null || string.IsNullOrWhiteSpace(rateText) || !TryDecimal(rateText, out var rate) || rate is < 0 or > 100)
            {
                return;
            }

            // For example, taxable 1000 at 9% gives 90.00. A printed 90.01 passes, and a printed
            // 90.50 produces a warning with both figures in its detail.
            var computed = Core.Rounding.Money(taxable.Value * rate / 100m);
            if (Math.Abs(computed - amount.Value) <= 0.01m)
            {
                return;
            }

            Warning(code, field, $"Printed {label} \u20b9{amount.Value:0.00} does not match {rate:0.##}% of taxable \u20b9{taxable.Value:0.00} (about \u20b9{computed:0.00}).");
        }

        void Warning(string code, string field, string? detail = null)
        {
            issues.Add(new ExtractionValidationIssue(code, ExtractionIssueSeverity.Warning, field, Detail: detail));
        }

        void Issue(string code, string field)
        {
            issues.Add(new ExtractionValidationIssue(code, ExtractionIssueSeverity.Error, field));
        }
    }

    /// <summary>
    /// Appends errors and warnings for one row, each tagged with the row's 1-based number. It
    /// checks fields in isolation, leaving arithmetic that spans rows or depends on the row being
    /// billed to CheckRows.
    /// </summary>
    private static void ValidateLine(ExtractedPurchaseLine line, int lineNumber, PurchaseExtractionValidationContext context, ICollection<ExtractionValidationIssue> issues)
    {
        void Error(string code, string field)
        {
            issues.Add(new ExtractionValidationIssue(code, ExtractionIssueSeverity.Error, field, lineNumber));
        }

        void Warning(string code, string field)
        {
            issues.Add(new ExtractionValidationIssue(code, ExtractionIssueSeverity.Warning, field, lineNumber));
        }

        if (string.IsNullOrWhiteSpace(line.Description))
        {
            Error("line_description_missing", nameof(ExtractedPurchaseLine.Description));
        }

        // Quantity is required and must be above zero, so a blank quantity is an error, not a
        // skip.
        if (!TryPositive(line.Quantity, out _))
        {
            Error("line_quantity_invalid", nameof(ExtractedPurchaseLine.Quantity));
        }

        if (!string.IsNullOrWhiteSpace(line.FreeQuantity) && !TryNonNegative(line.FreeQuantity, out _))
        {
            Error("line_free_quantity_invalid", nameof(ExtractedPurchaseLine.FreeQuantity));
        }

        if (!string.IsNullOrWhiteSpace(line.UnitsPerPack) && !TryPositive(line.UnitsPerPack, out _))
        {
            Error("units_per_pack_invalid", nameof(ExtractedPurchaseLine.UnitsPerPack));
        }

        // Rate is also required, but zero is allowed, as for a free item.
        if (!TryNonNegative(line.Rate, out _))
        {
            Error("line_rate_invalid", nameof(ExtractedPurchaseLine.Rate));
        }

        // After trimming, HSN/SAC must be exactly 4, 6 or 8 digits.
        if (!string.IsNullOrWhiteSpace(line.HsnSac) && !HsnSacPattern().IsMatch(line.HsnSac.Trim()))
        {
            Error("hsn_sac_invalid", nameof(ExtractedPurchaseLine.HsnSac));
        }

        // A percentage must lie between 0 and 100.
        ReadPercent(line.DiscountPercent, "discount_percent_invalid", nameof(ExtractedPurchaseLine.DiscountPercent));
        ReadPercent(line.CgstRate, "cgst_rate_invalid", nameof(ExtractedPurchaseLine.CgstRate));
        ReadPercent(line.SgstRate, "sgst_rate_invalid", nameof(ExtractedPurchaseLine.SgstRate));
        ReadPercent(line.IgstRate, "igst_rate_invalid", nameof(ExtractedPurchaseLine.IgstRate));

        void ReadPercent(string? text, string code, string field)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            if (!TryDecimal(text, out var value) || value is < 0 or > 100)
            {
                Error(code, field);
            }
        }

        // Blank amounts are allowed. Only text that ParseMoney cannot read, or that reads as
        // negative, is an error.
        void ReadAmount(string? text, string code, string field)
        {
            if (!string.IsNullOrWhiteSpace(text) && ParseMoney(text, allowNegative: false) is null)
            {
                Error(code, field);
            }
        }

        ReadAmount(line.DiscountAmount, "discount_amount_invalid", nameof(ExtractedPurchaseLine.DiscountAmount));
        ReadAmount(line.TaxableValue, "line_taxable_invalid", nameof(ExtractedPurchaseLine.TaxableValue));
        ReadAmount(line.CgstAmount, "line_cgst_invalid", nameof(ExtractedPurchaseLine.CgstAmount));
        ReadAmount(line.SgstAmount, "line_sgst_invalid", nameof(ExtractedPurchaseLine.SgstAmount));
        ReadAmount(line.IgstAmount, "line_igst_invalid", nameof(ExtractedPurchaseLine.IgstAmount));
        ReadAmount(line.CessAmount, "line_cess_invalid", nameof(ExtractedPurchaseLine.CessAmount));
        ReadAmount(line.LineTotal, "line_total_invalid", nameof(ExtractedPurchaseLine.LineTotal));
        ReadAmount(line.Mrp, "mrp_invalid", nameof(ExtractedPurchaseLine.Mrp));

        var hasBatch = !string.IsNullOrWhiteSpace(line.BatchNumber);
        var hasExpiry = !string.IsNullOrWhiteSpace(line.ExpiryDate);
        // The error names whichever of the two fields is blank, which is the one the reviewer has
        // to fill in.
        if (hasBatch != hasExpiry)
        {
            Error("batch_and_expiry_must_appear_together", hasBatch ? nameof(ExtractedPurchaseLine.ExpiryDate) : nameof(ExtractedPurchaseLine.BatchNumber));
        }

        DateTime? expiryDate = null;
        if (hasExpiry)
        {
            // TryExpiry turns a month-only label into the last day of that month, so expiry and
            // manufacturing dates compare on the same footing.
            if (TryExpiry(line.ExpiryDate, out var parsedExpiry))
            {
                expiryDate = parsedExpiry;
            }
            else
            {
                Error("expiry_date_invalid", nameof(ExtractedPurchaseLine.ExpiryDate));
            }
        }

        DateTime? manufacturingDate = null;
        if (!string.IsNullOrWhiteSpace(line.ManufacturingDate))
        {
            if (TryExpiry(line.ManufacturingDate, out var parsedManufacturing))
            {
                manufacturingDate = parsedManufacturing;
            }
            else
            {
                Error("manufacturing_date_invalid", nameof(ExtractedPurchaseLine.ManufacturingDate));
            }
        }

        // Only runs when both dates parsed. A manufacturing date in the same month as expiry, both
        // month-only, compares equal and passes.
        if (manufacturingDate.HasValue && expiryDate.HasValue && manufacturingDate.Value > expiryDate.Value)
        {
            Error("manufacturing_date_after_expiry", nameof(ExtractedPurchaseLine.ManufacturingDate));
        }

        // Only pharma businesses are warned, and only for rows that carry a batch.
        if (context.BusinessType == BusinessType.Pharmacy && hasBatch && string.IsNullOrWhiteSpace(line.Mrp))
        {
            Warning("pharma_batch_mrp_missing", nameof(ExtractedPurchaseLine.Mrp));
        }

        if (line.Evidence.Count == 0)
        {
            Warning("line_evidence_missing", nameof(ExtractedPurchaseLine.Evidence));
        }
    }

    // Every page the supplier printed must have been read.
    private static void CheckPages(ExtractedPurchaseBill bill, ICollection<ExtractionValidationIssue> issues)
    {
        // A scanned page that was never read yields one error and skips the table check, since its
        // row count tells nothing.
        foreach (var page in bill.Pages)
        {
            if (page.NeedsReading)
            {
                issues.Add(new ExtractionValidationIssue("page_not_read", ExtractionIssueSeverity.Error, nameof(ExtractedPurchaseBill.Pages), Detail: $"Page {page.Page} is a scan that was not read."));
                continue;
            }

            // Only table and continuation pages are expected to yield rows, so other page kinds
            // with zero lines read are accepted.
            if (page.Kind is "table" or "continuation" && page.LinesRead == 0)
            {
                issues.Add(new ExtractionValidationIssue("page_rows_not_read", ExtractionIssueSeverity.Error, nameof(ExtractedPurchaseBill.Pages), Detail: $"Page {page.Page} has a table but no rows were read."));
            }
        }
    }

    // Whole-document row arithmetic, which no single line can examine.
    private static void CheckRows(ExtractedPurchaseBill bill, ICollection<ExtractionValidationIssue> issues, IReadOnlyList<int> pending, DateTime? billDate)
    {
        var lines = bill.Lines;

        // Each suspected repeat is always warned about. The extra error below applies only while
        // the row's Included is still null.
        foreach (var index in PurchaseBillRowSelection.SuspectedPageBreakRepeats(lines))
        {
            var page = PurchaseBillRowSelection.PageOf(lines[index]);
            issues.Add(new ExtractionValidationIssue("duplicate_row_at_page_break", ExtractionIssueSeverity.Warning, nameof(ExtractedPurchaseBill.Lines), index + 1, $"Row {lines[index].Serial ?? (index + 1).ToString(CultureInfo.InvariantCulture)} at the top of page {page} is identical to the last row of page {page - 1}."));

            // A row that is still undecided has to wear an error until
            // somebody has looked at it.
            if (lines[index].Included is null)
            {
                issues.Add(new ExtractionValidationIssue("repeated_row_needs_decision", ExtractionIssueSeverity.Error, nameof(ExtractedPurchaseLine.Included), index + 1, "Keep this row only if the supplier really billed it twice; otherwise leave it out."));
            }
        }

        // Only selected rows that are no longer waiting for a decision take
        // part in the checks that reason about what the bill charged.
        var billed = Enumerable.Range(0, lines.Count)
            .Where(i => PurchaseBillRowSelection.IsSelected(lines[i]) && !pending.Contains(i))
            .ToList();

        // Serials that do not parse as integers are left out of the numbering checks rather than
        // reported.
        var numbered = billed
            .Where(i => int.TryParse(lines[i].Serial, out _))
            .ToList();
        // Numbering is checked only when at least 80% of billed rows carry an integer serial. For
        // example, 10 billed rows need 8 numbered ones, and 7 billed rows need ceiling(5.6) = 6.
        if (billed.Count > 0 && numbered.Count >= Math.Ceiling(billed.Count * 0.8m))
        {
            // One sequence per page when every page restarts its numbering
            // at 1; otherwise one sequence for the whole bill.
            var sequences = numbered
                .GroupBy(i => PurchaseBillRowSelection.PageOf(lines[i]) ?? 0)
                .ToList();
            // Restarting is judged by the first row of each page group, in row order. A single
            // group never counts as restarted, and rows without a page fall into group 0.
            var restarted = sequences.Count > 1 && sequences.All(g => int.Parse(lines[g.First()].Serial!) == 1);
            var sets = restarted ? sequences.Select(g => g.ToList()).ToList() : [numbered];

            foreach (var group in sets)
            {
                // The issue points at the second row carrying the repeated serial, since the first
                // is taken as the original.
                foreach (var duplicate in group.GroupBy(i => int.Parse(lines[i].Serial!)).Where(g => g.Count() > 1))
                {
                    issues.Add(new ExtractionValidationIssue("serial_duplicate", ExtractionIssueSeverity.Error, nameof(ExtractedPurchaseBill.Lines), duplicate.ElementAt(1) + 1, $"Serial {duplicate.Key} appears on two different rows."));
                }

                var present = group.Select(i => int.Parse(lines[i].Serial!)).ToHashSet();
                // Gaps are counted from 1 up to the highest serial present, so missing rows after
                // the last read serial cannot be detected.
                var missing = Enumerable.Range(1, present.Max()).Where(n => !present.Contains(n)).ToList();
                if (missing.Count > 0)
                {
                    issues.Add(new ExtractionValidationIssue("serial_gap", ExtractionIssueSeverity.Error, nameof(ExtractedPurchaseBill.Lines), Detail: restarted ? $"Rows {Ranges(missing)} of page {PurchaseBillRowSelection.PageOf(lines[group[0]])} were not read." : $"Rows {Ranges(missing)} were not read."));
                }
            }
        }

        // Rows that share a ContentKey produce one warning per group, pointed at the group's
        // second row. The detail lists serials, falling back to 1-based row numbers.
        foreach (var group in billed.GroupBy(i => PurchaseBillRowSelection.ContentKey(lines[i])).Where(g => g.Count() > 1))
        {
            issues.Add(new ExtractionValidationIssue("identical_lines", ExtractionIssueSeverity.Warning, nameof(ExtractedPurchaseBill.Lines), group.ElementAt(1) + 1, $"Rows {string.Join(", ", group.Select(i => lines[i].Serial ?? (i + 1).ToString(CultureInfo.InvariantCulture)))} are identical. Both are kept - confirm both were supplied."));
        }

        // The printed item count is only decidable once every row is settled,
        // and only when the supplier printed one.
        if (pending.Count == 0 && int.TryParse(bill.PrintedItemCount?.Trim(), out var printedItems) && printedItems != billed.Count)
        {
            // The comparison uses billed rows only, so excluded or still-pending rows never count
            // toward the draft's total.
            issues.Add(new ExtractionValidationIssue("item_count_mismatch", ExtractionIssueSeverity.Error, nameof(ExtractedPurchaseBill.Lines), Detail: $"The bill says {printedItems} items; {billed.Count} are in the draft."));
        }

        for (var index = 0; index < billed.Count; index++)
        {
            var lineNumber = billed[index] + 1;
            var line = lines[billed[index]];

            // Row arithmetic runs only when quantity, rate and a non-negative taxable value all
            // read. Otherwise ValidateLine has already reported the bad field.
            if (TryDecimal(line.Quantity, out var quantity) && TryDecimal(line.Rate, out var rate) && ParseMoney(line.TaxableValue, allowNegative: false) is { } printedTaxable)
            {
                var discountPercent = TryDecimal(line.DiscountPercent, out var d) ? d : 0m;
                // An unreadable or blank discount percent counts as no discount. For example,
                // quantity 10 at rate 25 with 10% discount expects 225.00.
                var expected = Core.Rounding.Money(quantity * rate * (1m - discountPercent / 100m));
                // The allowance grows with quantity to absorb per-unit rounding. For example,
                // quantity 10 allows 0.05 + 0.10 = 0.15.
                var tolerance = 0.05m + 0.01m * quantity;
                if (Math.Abs(expected - printedTaxable) > tolerance)
                {
                    // Quantity x rate matching the printed line total means the
                    // rate already includes the tax.
                    var taxInclusive = ParseMoney(line.LineTotal, allowNegative: false) is { } lineTotal
                        && Math.Abs(Core.Rounding.Money(quantity * rate) - lineTotal) <= tolerance;
                    if (taxInclusive)
                    {
                        issues.Add(new ExtractionValidationIssue("rate_appears_tax_inclusive", ExtractionIssueSeverity.Warning, nameof(ExtractedPurchaseLine.Rate), lineNumber, "Quantity x rate equals the line amount including GST - the printed rate looks tax-inclusive."));
                    }
                    else
                    {
                        issues.Add(new ExtractionValidationIssue("line_taxable_mismatch", ExtractionIssueSeverity.Warning, nameof(ExtractedPurchaseLine.Rate), lineNumber, $"Quantity x rate{(discountPercent > 0m ? " less discount" : "")} is {expected:0.00}; the bill prints {printedTaxable:0.00}."));
                    }
                }

                // A line's CGST/SGST/IGST must agree with its rates applied to
                // the line's own printed taxable value.
                var lineRateSum =
                    (TryDecimal(line.CgstRate, out var cr) ? cr : 0m)
                    + (TryDecimal(line.SgstRate, out var sr) ? sr : 0m)
                    + (TryDecimal(line.IgstRate, out var ir) ? ir : 0m);
                var lineTaxAmounts = new[] { line.CgstAmount, line.SgstAmount, line.IgstAmount }
                    .Select(a => ParseMoney(a, allowNegative: false))
                    .ToList();
                // This check needs a positive summed rate and at least one readable tax amount.
                // Unread amounts count as zero. For example, taxable 200 with CGST 6% and SGST 6%
                // expects 24.00, so amounts 12 and 12 pass.
                if (lineRateSum > 0m && lineTaxAmounts.Any(a => a is not null)
                    && Math.Abs(Core.Rounding.Money(printedTaxable * lineRateSum / 100m) - lineTaxAmounts.Sum(a => a ?? 0m)) > 0.05m)
                {
                    issues.Add(new ExtractionValidationIssue("line_tax_mismatch", ExtractionIssueSeverity.Warning, "Tax", lineNumber));
                }
            }

            // Expiry is the last day of its month for month-only labels, so a batch expiring in
            // the bill's own month is not flagged.
            if (billDate is { } date && TryExpiry(line.ExpiryDate, out var expiry) && expiry < date)
            {
                issues.Add(new ExtractionValidationIssue("expired_batch_received", ExtractionIssueSeverity.Warning, nameof(ExtractedPurchaseLine.ExpiryDate), lineNumber, $"Batch {line.BatchNumber} expired on {expiry:dd-MM-yyyy}, before the bill date."));
            }
        }
    }

    /// <summary>
    /// Expects ascending numbers and collapses consecutive runs. For example, [3, 4, 5, 8] becomes
    /// "3-5, 8".
    /// </summary>
    private static string Ranges(List<int> numbers)
    {
        var ranges = new List<string>();
        for (var index = 0; index < numbers.Count; index++)
        {
            var end = index;
            while (end + 1 < numbers.Count && numbers[end + 1] == numbers[end] + 1)
            {
                end++;
            }

            ranges.Add(index == end ? numbers[index].ToString(CultureInfo.InvariantCulture) : $"{numbers[index]}-{numbers[end]}");
            // Jumping index to the end of a run makes the loop's increment start at the next
            // unmerged number.
            index = end;
        }

        return string.Join(", ", ranges);
    }

    /// <summary>
    /// Removes the rupee sign, "INR" in any case and commas, then parses with invariant culture,
    /// allowing only a decimal point and a leading sign. For example, "₹ 1,23,456.50" reads as
    /// 123456.50, while exponents, trailing signs or inner spaces fail. Blank or unreadable text
    /// returns null, as does a negative value when allowNegative is false.
    /// </summary>
    internal static decimal? ParseMoney(string? text, bool allowNegative)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        text = text.Replace("₹", "");

        if (!decimal.TryParse(
            text.Trim()
                .Replace("₹", "", StringComparison.Ordinal)
                .Replace("INR", "", StringComparison.OrdinalIgnoreCase)
                .Replace(",", "", StringComparison.Ordinal)
                .Trim(),
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture,
            out var value))
        {
            return null;
        }

        return allowNegative || value >= 0 ? value : null;
    }

    internal static bool TryDate(string? text, out DateTime date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Formats are day-first or year-first and never month-first. Month names are read with
        // invariant culture, so they must be English abbreviations.
        var formats = new[]
        {
            "yyyy-MM-dd", "yyyy/MM/dd",
            "dd-MM-yyyy", "d-M-yyyy", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "d.M.yyyy",
            "dd-MM-yy", "d-M-yy", "dd/MM/yy", "d/M/yy", "dd.MM.yy", "d.M.yy",
            "dd-MMM-yyyy", "d-MMM-yyyy", "dd MMM yyyy", "d MMM yyyy", "dd-MMM-yy", "d-MMM-yy", "dd MMM yy", "d MMM yy"
        };

        return DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date);
    }

    // Pharmaceutical batch labels carry month and year only: 01/2028. A full
    // date is accepted (the last day of that month) and so is the written
    // form, which Indian distributor bills use: "Jun 2028".
    internal static bool TryExpiry(string? text, out DateTime date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var monthOnly = new[] { "MM/yyyy", "M/yyyy", "MM-yyyy", "M-yyyy", "MM.yyyy", "M.yyyy", "MM/yy", "M/yy", "MM-yy", "M-yy", "MM.yy", "M.yy", "MMM-yyyy", "MMM yyyy", "MMM/yyyy", "MMM-yy", "MMM yy", "MMM/yy" };
        // Month-only formats are tried first, so "06/2028" is taken as month and year, giving the
        // 30th of that month. Text that matches none of them falls through to TryDate, which keeps
        // the day printed on a full date.
        if (DateTime.TryParseExact(text.Trim(), monthOnly, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var monthDate))
        {
            date = new DateTime(monthDate.Year, monthDate.Month, DateTime.DaysInMonth(monthDate.Year, monthDate.Month));
            return true;
        }

        return TryDate(text, out date);
    }

    private static bool TryBoolean(string text, out bool value)
    {
        value = false;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Matching is case-insensitive after trimming. Anything outside these eight words is
        // rejected and leaves value false.
        switch (text.Trim().ToUpperInvariant())
        {
            case "YES":
            case "TRUE":
            case "1":
            case "Y":
                return Return(true, out value);
            case "NO":
            case "FALSE":
            case "0":
            case "N":
                return Return(false, out value);
            default:
                return false;
        }

        static bool Return(bool result, out bool assigned)
        {
            assigned = result;
            return true;
        }
    }

    private static bool TryPositive(string? text, out decimal value)
    {
        return TryDecimal(text, out value) && value > 0m;
    }

    private static bool TryNonNegative(string? text, out decimal value)
    {
        return TryDecimal(text, out value) && value >= 0m;
    }

    /// <summary>
    /// Reuses ParseMoney with negatives allowed, so percentages and quantities accept rupee signs
    /// and commas too. decimal.MinValue serves as the failure marker.
    /// </summary>
    private static bool TryDecimal(string? text, out decimal value)
    {
        value = ParseMoney(text, allowNegative: true) ?? decimal.MinValue;
        return value != decimal.MinValue;
    }

    private static bool Positive(decimal? value)
    {
        return value is > 0m;
    }

    private static bool IsBlank(string? text)
    {
        return string.IsNullOrWhiteSpace(text);
    }

    private static string? CleanOrNull(string? text)
    {
        // Returns trimmed text, or null for null, empty or whitespace-only input, so callers can
        // test a single null.
        return IsBlank(text) ? null : text!.Trim();
    }

    /// <summary>
    /// A state code must be exactly two digits.
    /// </summary>
    [GeneratedRegex(@"^\d{2}$")]
    private static partial Regex StateCodePattern();

    [GeneratedRegex(@"^(?:\d{4}|\d{6}|\d{8})$")]
    private static partial Regex HsnSacPattern();

    /// <summary>
    /// An IRN must be exactly 64 hexadecimal characters in either case.
    /// </summary>
    [GeneratedRegex(@"^[a-f\d]{64}$", RegexOptions.IgnoreCase)]
    private static partial Regex IrnPattern();

    /// <summary>
    /// An e-way bill number must be exactly 12 digits, and the lookahead rejects twelve zeros.
    /// </summary>
    [GeneratedRegex(@"^(?!0{12}$)\d{12}$")]
    private static partial Regex EwayBillPattern();
}
