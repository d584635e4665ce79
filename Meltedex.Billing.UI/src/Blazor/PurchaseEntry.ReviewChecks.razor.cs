/*
 * Supports the AI purchase-bill review screen of the PurchaseEntry component. It grades how
 * closely each extracted bill line matches a stock item by blending token overlap with character
 * edit distance. It turns one PurchaseExtractionValidationResult into CSS classes and localized
 * messages for header, line and supplier fields, filtered by line number and field name, so the
 * field strings used when raising issues must match the ones passed here. It also explains
 * differences between the bill's GST and the item's slab rate and fills _aiDuplicate with a
 * duplicate supplier-invoice warning. The source page preview loads asynchronously, and results
 * are dropped if a different inbox bill became the active review meanwhile.
 */
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.LocalAi;
using Microsoft.AspNetCore.Components;
using System.Globalization;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor
{
    public partial class PurchaseEntry
    {
        /// <summary>
        /// Builds the secondary search text. The item code always comes first, and HSN and slab GST
        /// are added only when present, joined by " · ". Because the GST uses the "0.##" format, a
        /// slab of 18.00 shows as "GST 18%".
        /// </summary>
        private string AiItemSearchMeta(Item item)
        {
            var meta = new List<string> { item.ItemCode };
            // HSN + the active GST % disambiguate look-alike products in the search
            if (!string.IsNullOrWhiteSpace(item.HsnCode)) meta.Add($"HSN {item.HsnCode}");
            if (_slabs.TryGetValue(item.TaxSlabId, out var slab)) meta.Add($"GST {slab.IgstRate:0.##}%");
            return string.Join(" · ", meta);
        }

        /// <summary>
        /// A line is exact only when an item is matched and either its name equals the description,
        /// ignoring case and outer spaces, or the supplier's item code equals the item's code or
        /// barcode.
        /// </summary>
        private bool AiExactItemMatch(AiReviewLine line)
        {
            var item = AiMatchedItem(line);
            var code = line.OriginalLine.SupplierItemCode?.Trim();
            return item is not null
                && (string.Equals(item.ItemName.Trim(), line.Description.Trim(), StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(code) &&
                        (string.Equals(item.ItemCode, code, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(item.Barcode?.Trim(), code, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// Exact is tested first. A line counts as unmatched only when no item is chosen and there
        /// are no candidates, so a chosen item with a different name shows as fuzzy.
        /// </summary>
        private string AiMatchBadgeClass(AiReviewLine line)
            => AiExactItemMatch(line) ? "aimatchbadge exact"
                : line.ItemId == 0 && line.Candidates.Count == 0 ? "aimatchbadge unmatched"
                : "aimatchbadge fuzzy";
        private string AiMatchLabel(AiReviewLine line)
        {
            if (AiExactItemMatch(line)) return "100% exact match";
            // When no item is chosen, the top candidate is scored instead, so the label reads as a
            // suggestion rather than a match.
            var item = AiMatchedItem(line) ?? line.Candidates.FirstOrDefault();
            if (item is null) return "Unmatched · choose or create";
            var confidence = AiMatchConfidence(line.Description, item.ItemName);
            return line.ItemId != 0 ? $"~{confidence}% fuzzy match" : $"~{confidence}% suggestion · choose";
        }

        /// <summary>
        /// Weights token overlap at 70% and edit similarity at 30%, clamped to 1..99. For example,
        /// "blue pen" against "blue pens" shares 1 of 2 tokens (50), and "bluepen" against
        /// "bluepens" has distance 1, so 100 - 100/8 = 88. The result is (3500 + 2640) / 100 = 61.
        /// Identical text scores 99, never 100, and only an empty token list gives 0.
        /// </summary>
        private static int AiMatchConfidence(string source, string candidate)
        {
            var sourceTokens = AiMatchTokens(source);
            var candidateTokens = AiMatchTokens(candidate);
            if (sourceTokens.Length == 0 || candidateTokens.Length == 0) return 0;
            // Source tokens are de-duplicated before counting, but the divisor uses the raw token
            // counts, so repeated words lower the score.
            var tokenScore = sourceTokens.Distinct(StringComparer.Ordinal)
                                  .Count(token => candidateTokens.Contains(token, StringComparer.Ordinal)) * 100
                             / Math.Max(sourceTokens.Length, candidateTokens.Length);
            var joinedSource = string.Concat(sourceTokens);
            var joinedCandidate = string.Concat(candidateTokens);
            var editScore = 100 - AiEditDistance(joinedSource, joinedCandidate) * 100 / Math.Max(joinedSource.Length, joinedCandidate.Length);
            return Math.Clamp((tokenScore * 70 + editScore * 30) / 100, 1, 99);
        }

        /// <summary>
        /// Lowercases the text and splits on whitespace and the listed punctuation. A token like
        /// "500mg" therefore stays whole, while "500 mg" becomes two tokens.
        /// </summary>
        private static string[] AiMatchTokens(string value)
            => value.Trim().ToLowerInvariant()
                    .Split([' ', '\t', '\r', '\n', '-', '/', '(', ')', '[', ']', ',', '.'],
                           StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Levenshtein distance that keeps only two rows, giving memory proportional to b. When a
        /// is empty, it returns b.Length.
        /// </summary>
        private static int AiEditDistance(string a, string b)
        {
            var previous = Enumerable.Range(0, b.Length + 1).ToArray();
            for (var i = 1; i <= a.Length; i++)
            {
                var current = new int[b.Length + 1];
                current[0] = i;
                for (var j = 1; j <= b.Length; j++)
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1),
                                          previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                previous = current;
            }
            return previous[b.Length];
        }

        /// <summary>
        /// Without a chosen supplier, issues whose code is in SupplierDerivedCodes are hidden. In
        /// that state the supplier box shows "needs" instead.
        /// </summary>
        private static IEnumerable<ExtractionValidationIssue> AiVisibleIssues(
            AiReview review,
            PurchaseExtractionValidationResult validation)
            => review.SupplierId != 0
                ? validation.Issues
                : validation.Issues.Where(x => !SupplierDerivedCodes.Contains(x.Code));

        /// <summary>
        /// Counts required item matches plus distinct line:field:code keys, so an issue reported
        /// twice counts once. Header issues produce keys starting with ":".
        /// </summary>
        private static int AiAttentionCount(AiReview review, PurchaseExtractionValidationResult validation)
            => review.RequiredMatchCount
               + AiVisibleIssues(review, validation)
                    .Select(x => $"{x.LineNumber}:{x.Field}:{x.Code}")
                    .Distinct(StringComparer.Ordinal)
                    .Count();

        /// <summary>
        /// Header issues are those with no line number.
        /// </summary>
        private static string AiHeaderClass(PurchaseExtractionValidationResult validation, string field)
            => AiIssueClass(validation.Issues.Where(x => !x.LineNumber.HasValue && x.Field == field));

        private static string AiLineFieldClass(PurchaseExtractionValidationResult validation, int line, string field)
            => AiIssueClass(validation.Issues.Where(x => x.LineNumber == line && x.Field == field));

        /// <summary>
        /// Raises a clean amount field to a warning when AiLineAmountMatches returns false. It
        /// never lowers an existing warning or error.
        /// </summary>
        private static string AiAmountClass(
            PurchaseExtractionValidationResult validation,
            AiReviewLine line,
            int lineNumber,
            string field)
        {
            var severity = AiLineFieldClass(validation, lineNumber, field);
            return severity == "aivalid" && !AiLineAmountMatches(line) ? "aiwarning" : severity;
        }

        /// <summary>
        /// Any error wins. Any other issue, whatever its severity, makes the field a warning, and
        /// no issues means valid.
        /// </summary>
        private static string AiIssueClass(IEnumerable<ExtractionValidationIssue> issues)
            => issues.Any(x => x.Severity == ExtractionIssueSeverity.Error) ? "aiinvalid"
                : issues.Any() ? "aiwarning" : "aivalid";

        /// <summary>
        /// A validator-supplied detail replaces the generic code message, and line issues get a
        /// "Line n: " prefix.
        /// </summary>
        private static string AiIssueText(ExtractionValidationIssue issue)
            => (issue.LineNumber is { } line ? $"Line {line}: " : "")
               + (string.IsNullOrWhiteSpace(issue.Detail) ? AiIssueMessage(issue.Code) : issue.Detail);

        private static string L(string key) => UiLocalizer.Bilingual(key, "Purchase Review");

        /// <summary>
        /// Specific codes are tested before the "_missing" suffix fallback, so codes such as
        /// supplier_identity_missing keep their own text. Any other unknown code gets the generic
        /// check message.
        /// </summary>
        private static string AiIssueMessage(string code) => (code == "multiple_invoices_suspected" ? L("VR_MultiInvoice") :
            code == "supplier_identity_missing" ? L("VR_SupplierMissing") : code == "supplier_gstin_invalid" ? L("VR_GstinInvalid") :
            code == "supplier_gstin_state_mismatch" ? L("VR_GstinStateMismatch") : code == "invoice_number_missing" ? L("VR_InvoiceNoMissing") :
            code == "invoice_date_invalid" ? L("VR_InvoiceDateInvalid") : code == "invoice_date_outside_active_financial_year" ? L("VR_DateOutsideFy") :
            code == "due_date_invalid" ? L("VR_DueDateInvalid") : code == "place_of_supply_invalid" ? L("VR_PlaceOfSupply") :
            code == "currency_not_inr" ? L("VR_CurrencyNotInr") : code == "reverse_charge_invalid" ? L("VR_RcmInvalid") :
            code == "intra_state_bill_has_igst" ? L("VR_IntraHasIgst") : code == "inter_state_bill_has_cgst_sgst" ? L("VR_InterHasCgst") :
            code == "line_items_missing" ? L("VR_LinesMissing") : code == "line_description_missing" ? L("VR_DescMissing") :
            code == "line_quantity_invalid" ? L("VR_QtyInvalid") : code == "line_free_quantity_invalid" ? L("VR_FreeQtyInvalid") :
            code == "units_per_pack_invalid" ? L("VR_UnitsPerPackInvalid") :
            code == "line_rate_invalid" ? L("VR_RateInvalid") :
            code == "hsn_sac_invalid" ? L("VR_HsnInvalid") :
            code is "discount_percent_invalid" or "cgst_rate_invalid" or "sgst_rate_invalid" or "igst_rate_invalid" ? L("VR_PercentRange") :
            code == "batch_and_expiry_must_appear_together" ? L("VR_BatchExpiryTogether") : code == "expiry_date_invalid" ? L("VR_ExpiryInvalid") :
            code == "manufacturing_date_invalid" ? L("VR_MfgInvalid") : code == "manufacturing_date_after_expiry" ? L("VR_MfgAfterExpiry") :
            code == "pharma_batch_mrp_missing" ? L("VR_BatchMrpMissing") : code == "grand_total_does_not_reconcile" ? L("VR_TotalNoReconcile") :
            code == "line_taxable_total_does_not_reconcile" ? L("VR_LineTotalNoReconcile") :
            code is "header_evidence_missing" or "line_evidence_missing" ? L("VR_EvidenceMissing") :
            code.EndsWith("_missing", StringComparison.Ordinal) ? L("VR_ValueMissing") : L("VR_CheckValue"));

        /// <summary>
        /// Passing a null line matches header issues, because two null int? values compare equal.
        /// Codes that share a message collapse to one tooltip row.
        /// </summary>
        private static string AiFieldTitle(PurchaseExtractionValidationResult validation, int? line, string field)
            => string.Join("\n", validation.Issues
                .Where(x => x.LineNumber == line && x.Field == field)
                .Select(x => AiIssueMessage(x.Code)).Distinct());
        private static string AiSupplierClass(AiReview review, PurchaseExtractionValidationResult validation)
        {
            // An unselected supplier always reports "needs", whatever issues exist.
            if (review.SupplierId == 0) return "needs";
            var issues = validation.Issues
                .Where(x => !x.LineNumber.HasValue && SupplierFields.Contains(x.Field));
            return issues.Any(x => x.Severity == ExtractionIssueSeverity.Error) ? "aiinvalid"
                : issues.Any() ? "aiwarning" : "aivalid";
        }

        private static string AiSupplierTitle(AiReview review, PurchaseExtractionValidationResult validation)
            => review.SupplierId == 0 ? L("VR_SupplierMissing")
                : string.Join("\n", validation.Issues
                    .Where(x => !x.LineNumber.HasValue && SupplierFields.Contains(x.Field))
                    .Select(x => AiIssueMessage(x.Code)).Distinct());

        private void CheckAiDuplicate()
        {
            // Clears the warning first, so clearing or changing the supplier removes an old
            // warning even when no lookup runs.
            _aiDuplicate = null;
            if (_aiReview is null || _aiReview.SupplierId == 0) return;
            var existing = Invoices.FindDuplicateSupplierBill(_aiReview.SupplierId, _aiReview.InvoiceNumber);
            if (existing.HasValue)
                _aiDuplicate = $"{L("PR_DupWarn")} {existing.Value.InvoiceNumber} ({existing.Value.Date:dd-MM-yyyy})";
        }

        /// <summary>
        /// Compares the bill's GST with the matched item's slab IGST rate. The item is looked up
        /// only among Candidates, so an item chosen from elsewhere gives no note. For example, a
        /// bill rate of "12" against an 18% slab gives "Bill 12% · usual selling GST 18% · …".
        /// Equal rates give null.
        /// </summary>
        private string? AiItemGstNote(AiReviewLine line)
        {
            if (line.ItemId == 0)
                return null;
            var item = line.Candidates.FirstOrDefault(x => x.Id == line.ItemId);
            if (item is null || !_slabs.TryGetValue(item.TaxSlabId, out var slab))
                return null;
            var customary = slab.IgstRate.ToString("0.##", CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(line.GstRate))
                return $"Bill GST not shown · this purchase will use the usual selling GST {customary}%";
            // Text that fails to parse, or falls outside 0..100, is treated like a missing rate,
            // and the slab rate is used.
            if (!decimal.TryParse(line.GstRate, NumberStyles.Number, CultureInfo.InvariantCulture, out var billRate)
                || billRate < 0 || billRate > 100)
                return $"Bill GST is invalid · this purchase will use the usual selling GST {customary}%";
            if (slab.IgstRate == billRate) return null;
            return $"Bill {billRate.ToString("0.##", CultureInfo.InvariantCulture)}% · "
                 + $"usual selling GST {customary}% · purchase uses Bill rate; check GST credit (ITC)";
        }

        // Every GST slab offered as replacement rates on AI purchase drafts, sorted ascending.
        private IEnumerable<decimal> AiGstRates
            => _slabs.Values.Select(x => x.IgstRate).Distinct().OrderBy(x => x);

        // The GST choices for one line: every slab except its Master rate.
        private IEnumerable<decimal> OtherGstRates(Line line)
        {
            // The 0.0005 tolerance treats rates that differ only by rounding as the Master rate,
            // so that rate is not offered twice.
            var master = MasterGstRate(line);
            return AiGstRates.Where(r => Math.Abs(r - master) > 0.0005m);
        }

        // The Master-rate option's label, e.g. "M 18".
        private string AiMasterGstOption(AiReviewLine line)
        {
            // Falls back to the plain "Master" label when no item is matched or its slab is not
            // loaded.
            var item = AiMatchedItem(line);
            return item is not null && _slabs.TryGetValue(item.TaxSlabId, out var slab)
                ? $"M {slab.IgstRate:0.##}"
                : "Master";
        }

        /// <summary>
        /// Requires a parsed value equal to some slab rate. Decimal equality ignores scale, so
        /// "18.0" matches 18.
        /// </summary>
        private bool AiGstRateConfigured(string? value)
            => TryAiDecimal(value, out var rate) && _slabs.Values.Any(x => x.IgstRate == rate);

        /// <summary>
        /// Checks in this order: line IGST if positive, then line CGST + SGST, then the same two
        /// checks on the bill. Unparsable parts count as 0, so a line with CGST "9" and SGST "9"
        /// gives 18. It returns null when every source is zero or absent.
        /// </summary>
        private static decimal? AiLineGstRate(
            ExtractedPurchaseLine line,
            ExtractedPurchaseBill? bill = null)
        {
            if (decimal.TryParse(line.IgstRate, NumberStyles.Number, CultureInfo.InvariantCulture, out var igst) && igst > 0)
                return igst;
            decimal.TryParse(line.CgstRate, NumberStyles.Number, CultureInfo.InvariantCulture, out var cgst);
            decimal.TryParse(line.SgstRate, NumberStyles.Number, CultureInfo.InvariantCulture, out var sgst);
            if (cgst + sgst > 0) return cgst + sgst;
            if (bill is null) return null;
            if (TryAiDecimal(bill.IgstRate, out igst) && igst > 0) return igst;
            TryAiDecimal(bill.CgstRate, out cgst);
            TryAiDecimal(bill.SgstRate, out sgst);
            return cgst + sgst > 0 ? cgst + sgst : null;
        }

        /// <summary>
        /// IGST takes precedence when positive. Each component falls back to the bill on its own,
        /// so a line CGST can be paired with a bill-level SGST. It returns an empty string when no
        /// rate is found.
        /// </summary>
        private static string AiGstSplitText(ExtractedPurchaseLine line, ExtractedPurchaseBill bill)
        {
            var cgst = AiComponentRate(line.CgstRate, bill.CgstRate);
            var sgst = AiComponentRate(line.SgstRate, bill.SgstRate);
            var igst = AiComponentRate(line.IgstRate, bill.IgstRate);
            if (igst > 0) return $"IGST {igst:0.##}%";
            return cgst > 0 || sgst > 0 ? $"CGST {cgst:0.##}% + SGST {sgst:0.##}%" : "";
        }

        private static decimal AiComponentRate(string? lineRate, string? billRate)
        {
            // A zero, negative or unparsable line value defers to the bill value. The result is 0
            // when neither is positive.
            if (TryAiDecimal(lineRate, out var rate) && rate > 0) return rate;
            return TryAiDecimal(billRate, out rate) && rate > 0 ? rate : 0;
        }

        /// <summary>
        /// Uses the invariant culture, so "12.5" parses the same on any machine locale.
        /// </summary>
        private static bool TryAiDecimal(string? value, out decimal result)
            => decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result);

        private string AiExtractedSupplier
        {
            get
            {
                // Shows the supplier as the AI read it, skipping blank parts. It returns an empty
                // string when no review is open.
                var bill = _aiReview?.OriginalBill;
                if (bill is null) return "";
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(bill.SupplierName)) parts.Add(bill.SupplierName.Trim());
                if (!string.IsNullOrWhiteSpace(bill.SupplierGstin)) parts.Add(bill.SupplierGstin.Trim());
                if (!string.IsNullOrWhiteSpace(bill.SupplierStateCode))
                    parts.Add("State " + bill.SupplierStateCode.Trim());
                return string.Join(" · ", parts);
            }
        }

        private async Task LoadAiSourcePage(int page)
        {
            // Keeps the review that started the load. The InboxId checks after the await then
            // discard results if the user has moved to another bill.
            var review = _aiReview;
            if (review is null || page < 1) return;
            review.SourceLoading = true;
            review.SourceError = null;
            try
            {
                var loaded = await BillReader.LoadReviewPageAsync(review.InboxId, page);
                if (_aiReview?.InboxId != review.InboxId) return;
                // Stores the page number and count reported by the loader rather than the
                // requested page, so an out-of-range request shows whatever page the loader
                // returns.
                review.SourcePage = loaded.PageNumber;
                review.SourcePageCount = loaded.PageCount;
                // Embeds the page bytes as a base64 data URL, so the preview needs no separate
                // file request.
                review.SourceDataUrl = "data:" + loaded.MediaType + ";base64," + Convert.ToBase64String(loaded.Bytes);
            }
            catch (Exception error)
            {
                // The message returned by UiErrorReporter.Report becomes SourceError only while
                // this bill is still the one under review.
                if (_aiReview?.InboxId == review.InboxId)
                    review.SourceError = UiErrorReporter.Report(error,
                        "Could not preview the source bill");
            }
            finally
            {
                if (_aiReview?.InboxId == review.InboxId)
                    review.SourceLoading = false;
                // Re-renders through InvokeAsync, because the code after the await may not run on
                // the component's render context.
                await InvokeAsync(StateHasChanged);
            }
        }

        private void ShowAiEvidence(int page, string text)
        {
            if (_aiReview is null) return;
            _aiReview.ActiveEvidence = text;
            // Loads a page only when it is positive and differs from the current page. The load is
            // not awaited, and LoadAiSourcePage catches its own exceptions.
            if (page > 0 && page != _aiReview.SourcePage)
                _ = LoadAiSourcePage(page);
        }

        private void RotateAiSource()
        {
            // Rotates a quarter turn at a time, cycling 0, 90, 180, 270 and back to 0.
            if (_aiReview is not null) _aiReview.SourceRotation = (_aiReview.SourceRotation + 90) % 360;
        }

        /// <summary>
        /// SourceZoom sets the width as a percent, and SourceRotation sets the CSS rotation in
        /// degrees.
        /// </summary>
        private static string AiSourceStyle(PurchaseEntry.AiReview review)
            => $"width:{review.SourceZoom}%;transform:rotate({review.SourceRotation}deg);";
    }
}
