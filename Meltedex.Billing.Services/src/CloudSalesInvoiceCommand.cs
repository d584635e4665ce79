/*
 * Converts a saved bill and its lines into a versioned sales-invoice command, writes it to JSON
 * text and reads it back, and checks a command before it is held for upload. Build copies header
 * figures and the payment parts verbatim and takes lines already made by BuildLine, so nothing is
 * checked while building. Serialize and TryDeserialize share one set of web-default JSON options,
 * so the text that is recorded and the text that is read back use the same layout. Validate then
 * recomputes everything it can from the lines: each line's discount, tax and total through the tax
 * calculation service, then header totals, composition levy, grand total and rounding, payment
 * split, header payment mode and credit flag. Checks run in a fixed order and the first failure's
 * message is returned, so later checks can rely on what earlier ones established.
 */
using System.Text;
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Puts a bill into the shape the cloud stores and back out again.
/// </summary>
public static class CloudSalesInvoiceCommand
{
    /// <summary>
    /// The single byte layout used both to record a command and to read one back, so the recorded text and the text
    /// that is read back are the same.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Builds the full sync command for a saved bill.
    /// <para/>
    /// The bill is projected exactly as the cloud stores it.
    /// </summary>
    /// <param name="invoice">The saved bill, header and lines.</param>
    /// <param name="company">The firm the bill was printed for; supplies the state when the bill names no place of supply.</param>
    /// <param name="invoiceSyncId">The bill's stable identity in the cloud.</param>
    /// <param name="cloudFirmId">The firm's cloud identity.</param>
    /// <param name="deviceId">This laptop's registered identity.</param>
    /// <param name="seriesAssignmentId">The numbering series the invoice number was drawn from.</param>
    /// <param name="financialYearSyncId">The financial year the bill is dated under.</param>
    /// <param name="partySyncId">The customer's cloud identity.</param>
    /// <param name="lines">The bill's lines, in document order and numbered from one.</param>
    /// <param name="paymentLedgerSyncIds">
    /// The cloud identity of every ledger a payment part named, keyed by the bill's own ledger id.
    /// </param>
    /// <returns>The command, ready to be recorded and uploaded.</returns>
    public static SalesInvoiceCommandV1 Build(
        SalesInvoice invoice,
        Company company,
        Guid invoiceSyncId,
        Guid cloudFirmId,
        Guid deviceId,
        Guid seriesAssignmentId,
        Guid financialYearSyncId,
        Guid partySyncId,
        IReadOnlyList<SalesInvoiceLineV1> lines,
        IReadOnlyDictionary<int, Guid>? paymentLedgerSyncIds = null)
    {
        // Only the bill and the firm are guarded; the identities are copied as given and an empty
        // one is refused later by Validate, not here.
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(company);

        // Every total is copied from the saved bill rather than recomputed, so a command built
        // from a defective bill is still returned and only Validate will refuse it. When the bill
        // names no place of supply and the firm has no state either, the code becomes an empty
        // string, which Validate's two-digit rule rejects. A payment part that names a ledger is
        // looked up in paymentLedgerSyncIds by the bill's ledger id, so the map must be supplied
        // and hold that id whenever any part names a ledger, or the lookup throws.
        return new SalesInvoiceCommandV1(
            InvoiceSyncId: invoiceSyncId,
            CloudFirmId: cloudFirmId,
            DeviceId: deviceId,
            SeriesAssignmentId: seriesAssignmentId,
            InvoiceNumber: invoice.InvoiceNumber,
            InvoiceDate: DateOnly.FromDateTime(invoice.InvoiceDate),
            FinancialYearSyncId: financialYearSyncId,
            PartySyncId: partySyncId,
            // The place of supply the bill was taxed on; the firm's own state only when the bill names none
            PlaceOfSupplyStateCode: invoice.PlaceOfSupplyStateCode
                ?? company.StateCode ?? string.Empty,
            TaxType: (int)invoice.TaxType,
            GstScheme: (int)invoice.GstSchemeSnapshot,
            CompositionCategory: (int)invoice.CompositionCategorySnapshot,
            Narration: Snapshot(invoice.Narration),
            CustomerPhone: Snapshot(invoice.CustomerPhone),
            BillingAddress: Snapshot(invoice.BillingAddress),
            ShippingAddress: Snapshot(invoice.ShippingAddress),
            IsCredit: invoice.IsCredit,
            CreditDays: invoice.CreditDays,
            PaymentMode: (int)invoice.PaymentMode,
            BillDiscount: new DecimalText(invoice.BillDiscount),
            TotalTaxable: new DecimalText(invoice.TotalTaxable),
            TotalCgst: new DecimalText(invoice.TotalCgst),
            TotalSgst: new DecimalText(invoice.TotalSgst),
            TotalIgst: new DecimalText(invoice.TotalIgst),
            TotalCess: new DecimalText(invoice.TotalCess),
            RoundOff: new DecimalText(invoice.RoundOff),
            GrandTotal: new DecimalText(invoice.GrandTotal),
            PaidNowAmount: new DecimalText(invoice.PaidNowAmount),
            CompositionTurnover: new DecimalText(invoice.CompositionTurnover),
            CompositionCgstAmount: new DecimalText(invoice.CompositionCgstAmount),
            CompositionSgstAmount: new DecimalText(invoice.CompositionSgstAmount),
            Lines: lines,
            // The parts are in the order the bill records them
            Payments: invoice.PaymentParts
                .Select(x => new SalesInvoicePaymentV1(
                    (int)x.PaymentMode,
                    new DecimalText(x.Amount),
                    x.LedgerId is { } ledgerId ? paymentLedgerSyncIds![ledgerId] : null))
                .ToList(),
            FirmGstinSnapshot: invoice.FirmGstinSnapshot,
            PaymentAccountJson: invoice.PaymentAccountJson);
    }

    /// <summary>
    /// Builds one line, numbered and resolved against the cloud catalogue.
    /// </summary>
    /// <param name="line">The bill line, amounts already computed when it was saved.</param>
    /// <param name="lineNumber">The line's one-based place in the bill.</param>
    /// <param name="itemSyncId">The item's cloud identity.</param>
    /// <param name="unitSyncId">The unit's cloud identity.</param>
    /// <param name="batchSyncId">The batch's cloud identity, when the line names one.</param>
    /// <returns>The line, as sent.</returns>
    public static SalesInvoiceLineV1 BuildLine(
        SalesInvoiceItem line,
        int lineNumber,
        Guid itemSyncId,
        Guid unitSyncId,
        Guid? batchSyncId)
        => new(
            LineNumber: lineNumber,
            ItemSyncId: itemSyncId,
            UnitSyncId: unitSyncId,
            BatchSyncId: batchSyncId,
            BatchNumber: Snapshot(line.BatchNumber),
            BatchExpiry: line.BatchExpiry is { } expiry ? DateOnly.FromDateTime(expiry) : null,
            HsnCode: Snapshot(line.HsnCode),
            Quantity: new DecimalText(line.Quantity),
            Rate: new DecimalText(line.Rate),
            SalePriceTaxMode: (int)line.SalePriceTaxMode,
            DiscountPercent: new DecimalText(line.DiscountPercent),
            DiscountAmount: new DecimalText(line.DiscountAmount),
            AllocatedBillDiscount: new DecimalText(line.AllocatedBillDiscount),
            DisplayQuantity: new DecimalText(line.DisplayQuantity),
            DisplayUnit: Snapshot(line.DisplayUnit),
            DisplayRate: new DecimalText(line.DisplayRate),
            DisplayMrp: new DecimalText(line.DisplayMrp),
            BaseUnitsPerDisplayUnit: new DecimalText(line.BaseUnitsPerDisplayUnit),
            Taxable: new DecimalText(line.Taxable),
            CgstRate: new DecimalText(line.CgstRate),
            SgstRate: new DecimalText(line.SgstRate),
            IgstRate: new DecimalText(line.IgstRate),
            CessRate: new DecimalText(line.CessRate),
            CgstAmount: new DecimalText(line.CgstAmount),
            SgstAmount: new DecimalText(line.SgstAmount),
            IgstAmount: new DecimalText(line.IgstAmount),
            CessAmount: new DecimalText(line.CessAmount),
            CompositionTurnover: new DecimalText(line.CompositionTurnover),
            LineTotal: new DecimalText(line.LineTotal));

    /// <summary>Writes the command the same way it is read back.</summary>
    /// <param name="command">The command to write.</param>
    /// <returns>The command as its canonical text.</returns>
    public static string Serialize(SalesInvoiceCommandV1 command)
        => JsonSerializer.Serialize(command, Json);

    /// <summary>
    /// Reads a bill back out of its recorded payload.
    /// </summary>
    /// <param name="payloadJson">The canonical command text read from the ledger.</param>
    /// <param name="command">The command, when the text reads back as one.</param>
    /// <returns>True when the payload reads back to a command; false otherwise.</returns>
    public static bool TryDeserialize(string payloadJson, out SalesInvoiceCommandV1? command)
    {
        // Only JsonException is turned into false; any other exception from the serializer passes
        // to the caller.
        try
        {
            // A payload that is the JSON literal null reads back as null without throwing, so it
            // is reported as false rather than as a command.
            var read = JsonSerializer.Deserialize<SalesInvoiceCommandV1>(payloadJson, Json);
            command = read;
            return read is not null;
        }
        catch (JsonException)
        {
            // The out value is always set, so a caller that ignores the return value still sees
            // null on failure.
            command = null;
            return false;
        }
    }

    /// <summary>
    /// Checks a command before it is held to be uploaded.
    /// <para/>
    /// The laptop checks the text with its own arithmetic, so a defective bill is refused while it can still be
    /// corrected.
    /// </summary>
    /// <param name="command">The command being held to be uploaded.</param>
    /// <returns>Success, or the reason the command is not acceptable.</returns>
    public static Result Validate(SalesInvoiceCommandV1 command)
    {
        // Decimal arithmetic throws OverflowException instead of wrapping, and ValidateCore sums
        // and multiplies values that come straight from the payload. Without this catch, a
        // quantity and rate whose product exceeds the decimal range would escape as an exception
        // instead of a refusal.
        try
        {
            return ValidateCore(command);
        }
        catch (OverflowException)
        {
            // A refusal here names no field, because the overflow may come from any sum or product
            // in the line or header checks.
            return Result.Fail("sales-invoice: a numeric value is outside the supported range.");
        }
    }

    /// <summary>
    /// Returns at the first failing rule, so a command with several defects reports only the
    /// earliest one in this order. The order matters: casts and sums further down assume that the
    /// classifications are defined and that the line and payment lists exist.
    /// </summary>
    private static Result ValidateCore(SalesInvoiceCommandV1 command)
    {
        // This must come first; every later check dereferences the command, and the surrounding
        // try catches only overflow.
        if (command is null)
        {
            return Result.Fail("sales-invoice: the command is empty.");
        }

        // The firm's GSTIN snapshot is checked before anything else
        if (!FirmGstIdentity.IsSafeSnapshot(command.FirmGstinSnapshot))
        {
            return Result.Fail("sales-invoice: invalid firm GSTIN snapshot.");
        }
        // An empty Guid is how an unset identity shows up, so each of the six identities must be
        // non-empty.
        if (command.InvoiceSyncId == Guid.Empty)
        {
            return Result.Fail("sales-invoice: no invoice identity.");
        }
        if (command.CloudFirmId == Guid.Empty)
        {
            return Result.Fail("sales-invoice: no firm identity.");
        }
        if (command.DeviceId == Guid.Empty)
        {
            return Result.Fail("sales-invoice: no device identity.");
        }
        if (command.SeriesAssignmentId == Guid.Empty)
        {
            return Result.Fail("sales-invoice: no numbering series.");
        }
        if (command.FinancialYearSyncId == Guid.Empty)
        {
            return Result.Fail("sales-invoice: no financial year.");
        }
        if (command.PartySyncId == Guid.Empty)
        {
            return Result.Fail("sales-invoice: no customer.");
        }
        // The invoice number must hold between 1 and 16 characters and must not be only
        // whitespace.
        if (string.IsNullOrWhiteSpace(command.InvoiceNumber) || command.InvoiceNumber.Length > 16)
        {
            return Result.Fail("sales-invoice: the invoice number is missing or too long.");
        }
        // The place of supply must be exactly two ASCII digits; for example "27" passes while "7",
        // "AB" or the empty string left by Build's last fallback fails.
        if (command.PlaceOfSupplyStateCode is null
            || command.PlaceOfSupplyStateCode.Length != 2
            || command.PlaceOfSupplyStateCode.Any(x => !char.IsAsciiDigit(x)))
        {
            return Result.Fail("sales-invoice: the place of supply is invalid.");
        }

        // The classifications travel as plain integers, and casting an integer to an enum accepts
        // any value, so each one is checked against its defined members before it is cast further
        // down.
        if (!Enum.IsDefined(typeof(TaxType), command.TaxType)
            || !Enum.IsDefined(typeof(GstScheme), command.GstScheme)
            || !Enum.IsDefined(typeof(CompositionCategory), command.CompositionCategory)
            || !Enum.IsDefined(typeof(PaymentMode), command.PaymentMode))
        {
            return Result.Fail("sales-invoice: a document classification is invalid.");
        }
        // Absent text is never too long; Build has already turned blank text into absent text, so
        // only real text counts against these limits.
        if (Longer(command.Narration, 500)
            || Longer(command.CustomerPhone, 30)
            || Longer(command.BillingAddress, 500)
            || Longer(command.ShippingAddress, 500))
        {
            return Result.Fail("sales-invoice: a text field exceeds its limit.");
        }
        // A bill needs from 1 to 200 lines; a missing list is treated the same as an empty one.
        if (command.Lines is null || command.Lines.Count == 0)
        {
            return Result.Fail("sales-invoice: a bill must have at least one line.");
        }
        if (command.Lines.Count > 200)
        {
            return Result.Fail("sales-invoice: more than 200 lines.");
        }
        // The payment list must exist but may be empty, which is how an unpaid bill carries no
        // parts; it may hold at most 8 parts.
        if (command.Payments is null)
        {
            return Result.Fail("sales-invoice: the payment split is missing.");
        }
        if (command.Payments.Count > 8)
        {
            return Result.Fail("sales-invoice: more than 8 payment parts.");
        }

        // The lines are checked before any header figure, so the header sums below run over lines
        // whose own arithmetic is already known to agree.
        var lineProblem = ValidateLines(command);
        if (lineProblem is not null)
        {
            return Result.Fail(lineProblem);
        }

        // The document classification has to be self-consistent before any of its amounts are weighed: a composition
        // bill names a category; anything else names no category. A bill that disagrees with itself on this would be
        // accepted once and then behave differently depending on which classification a later check happened to assume
        var gstScheme = (GstScheme)command.GstScheme;
        // Both values are already known to be defined members, so these casts yield named values.
        var category = (CompositionCategory)command.CompositionCategory;
        if (gstScheme == GstScheme.Composition)
        {
            if (category == CompositionCategory.None)
            {
                return Result.Fail("sales-invoice: a composition bill has no composition category.");
            }
        }
        else if (category != CompositionCategory.None)
        {
            return Result.Fail("sales-invoice: a non-composition bill carries a composition category.");
        }

        // Totals are weighed from the lines, never taken on trust, and exact money is carried as exact money
        var computedTaxable = Rounding.Money(command.Lines.Sum(x => x.Taxable.Value));
        var computedCgst = Rounding.Money(command.Lines.Sum(x => x.CgstAmount.Value));
        var computedSgst = Rounding.Money(command.Lines.Sum(x => x.SgstAmount.Value));
        var computedIgst = Rounding.Money(command.Lines.Sum(x => x.IgstAmount.Value));
        var computedCess = Rounding.Money(command.Lines.Sum(x => x.CessAmount.Value));
        // The header totals must match the line sums to the paisa; for example two lines with
        // taxable 100.00 and 50.50 need a TotalTaxable of 150.50.
        if (Differs(computedTaxable, command.TotalTaxable)
            || Differs(computedCgst, command.TotalCgst)
            || Differs(computedSgst, command.TotalSgst)
            || Differs(computedIgst, command.TotalIgst)
            || Differs(computedCess, command.TotalCess))
        {
            return Result.Fail("sales-invoice: the header totals do not match the lines.");
        }
        // The bill discount is not a separate amount: it must equal the sum of the per-line
        // allocations, which ValidateLines has already taken out of each line's tax base.
        if (Differs(Rounding.Money(command.Lines.Sum(x => x.AllocatedBillDiscount.Value)), command.BillDiscount))
        {
            return Result.Fail("sales-invoice: the bill discount does not match its line allocations.");
        }

        // The composition levy is weighed separately from output GST: a bill that declares one carries no output tax,
        // and a bill not under composition carries no composition values. The levy itself is recomputed from turnover
        // rather than taken on trust
        var computedCompositionTurnover = Rounding.Money(command.Lines.Sum(x => x.CompositionTurnover.Value));
        // Composition turnover is compared before the scheme is consulted, so a non-composition
        // bill whose lines carry turnover fails in the branch further down.
        if (Differs(computedCompositionTurnover, command.CompositionTurnover))
        {
            return Result.Fail("sales-invoice: composition turnover does not match the lines.");
        }
        if (gstScheme == GstScheme.Composition)
        {
            // The line sums are used here instead of the header totals; they agree to the paisa
            // after the check above, so either would do.
            if (computedCgst != 0m || computedSgst != 0m || computedIgst != 0m || computedCess != 0m)
            {
                return Result.Fail("sales-invoice: a composition bill cannot collect output GST.");
            }

            // The expected levy comes from CompositionTaxPolicy, using the turnover summed from
            // the lines and the bill's category, and both its halves must match the header to the
            // paisa.
            var expectedLevy = CompositionTaxPolicy.Levy(computedCompositionTurnover, category);
            if (Differs(expectedLevy.Cgst, command.CompositionCgstAmount)
                || Differs(expectedLevy.Sgst, command.CompositionSgstAmount))
            {
                return Result.Fail("sales-invoice: the composition levy does not match turnover.");
            }
        }
        else if (computedCompositionTurnover != 0m
            || command.CompositionCgstAmount.Value != 0m
            || command.CompositionSgstAmount.Value != 0m)
        {
            return Result.Fail("sales-invoice: a non-composition bill carries composition values.");
        }

        // The grand total is what the components round to
        var components = computedTaxable + computedCgst + computedSgst + computedIgst + computedCess;
        var (rounded, roundOff) = Rounding.RoundInvoiceTotal(components);
        if (Differs(rounded, command.GrandTotal) || Differs(roundOff, command.RoundOff))
        {
            return Result.Fail("sales-invoice: the grand total does not match the lines.");
        }

        // The amount paid now must equal the sum of the payment parts; with no parts both sides
        // are zero.
        var computedPaid = Rounding.Money(command.Payments.Sum(x => x.Amount.Value));
        if (Differs(computedPaid, command.PaidNowAmount))
        {
            return Result.Fail("sales-invoice: the payment split does not match the amount paid.");
        }
        // Half a paisa of tolerance is allowed above the grand total; for example, against a total
        // of 100.00 a payment of 100.00 passes and 100.01 is refused.
        if (computedPaid < 0m || computedPaid > rounded + 0.005m)
        {
            return Result.Fail("sales-invoice: more was collected than the bill is for.");
        }
        // A zero or negative part is refused even when the parts still add up, so an unpaid bill
        // has to show an empty list and never a zero part.
        if (command.Payments.Any(x => x.Amount.Value <= 0m))
        {
            return Result.Fail("sales-invoice: a payment part must be a positive amount.");
        }
        // Only cash, UPI and card may appear as parts; the combined split mode and any other
        // defined mode are header-only or not accepted as a part.
        if (command.Payments.Any(x => !Enum.IsDefined(typeof(PaymentMode), x.PaymentMode)
            || (PaymentMode)x.PaymentMode is not (PaymentMode.Cash or PaymentMode.Upi or PaymentMode.Card)))
        {
            return Result.Fail("sales-invoice: a payment part has an unsupported mode.");
        }
        // A ledger identity on a part must be non-empty and is allowed only on a UPI part; cash
        // and card parts must name none.
        if (command.Payments.Any(x => x.LedgerSyncId is { } ledgerId
            && (ledgerId == Guid.Empty || x.PaymentMode != (int)PaymentMode.Upi)))
        {
            return Result.Fail("sales-invoice: only a UPI payment part may name a bank.");
        }

        // A bill is either settled in one mode or split, and the header must tell the truth about it: an unpaid bill is a
        // credit bill, anything else is not. Deriving this backwards would let a one-part payment carry a contradictory
        // mode; refusing the contradiction leaves one place the answer can come from
        if (command.Payments.Count == 1)
        {
            // With exactly one part, the header mode must equal that part's mode. With no parts,
            // neither branch applies, so the header mode is then held only to being a defined
            // value.
            if (command.PaymentMode != command.Payments[0].PaymentMode)
            {
                return Result.Fail("sales-invoice: the payment mode disagrees with its payment part.");
            }
        }
        else if (command.Payments.Count > 1 && command.PaymentMode != (int)PaymentMode.Other)
        {
            return Result.Fail("sales-invoice: a split payment must use the combined payment mode.");
        }
        // The credit flag must be true exactly when more than half a paisa is still owed; for
        // example a total of 118.00 with 100.00 paid leaves 18.00, so IsCredit must be true, while
        // 118.00 paid leaves 0.00 and it must be false.
        if (command.IsCredit != Rounding.Money(rounded - computedPaid) > 0.005m)
        {
            return Result.Fail("sales-invoice: the credit flag disagrees with the amount collected.");
        }
        // The size ceiling is measured on the UTF-8 bytes of the same serialized text that would
        // be recorded, and it is reached only after every other check has passed.
        if (Encoding.UTF8.GetByteCount(Serialize(command)) > 262144)
        {
            return Result.Fail("sales-invoice: the command exceeds the transfer ceiling.");
        }

        return Result.Ok();
    }

    /// <summary>
    /// Checks every line's tax arithmetic and its place in the bill.
    /// <para/>
    /// The arithmetic is recomputed with the tax calculation service, so a figure cannot be accepted merely for being
    /// internally plausible — it has to be the figure those rates give. Returns the reason, or null when the lines are
    /// sound.
    /// </summary>
    private static string? ValidateLines(SalesInvoiceCommandV1 command)
    {
        // The header's tax type applies to every line, so intra-state and inter-state lines cannot
        // be mixed within one bill.
        var taxType = (TaxType)command.TaxType;
        // One calculator is created per validation and reused for both computations on every line.
        var calculator = new TaxCalculationService();
        // Holds the line numbers seen so far, used alongside the position check below.
        var numbers = new HashSet<int>();

        for (var index = 0; index < command.Lines.Count; index++)
        {
            var line = command.Lines[index];
            // Each line's number must equal its position counted from one; for example, lines
            // numbered 1, 3 fail at the second line because 3 is not 2.
            if (line.LineNumber != index + 1 || !numbers.Add(line.LineNumber))
            {
                return "sales-invoice: line numbers must run 1..n exactly once.";
            }
            if (line.ItemSyncId == Guid.Empty)
            {
                return "sales-invoice: a line names no item.";
            }
            if (line.UnitSyncId == Guid.Empty)
            {
                return "sales-invoice: a line names no unit.";
            }
            if (!Enum.IsDefined(typeof(SalePriceTaxMode), line.SalePriceTaxMode))
            {
                return "sales-invoice: a line has an invalid tax mode.";
            }
            // A line may name no batch at all, but when it names one the identity must not be the
            // empty Guid.
            if (line.BatchSyncId == Guid.Empty)
            {
                return "sales-invoice: a line carries an empty batch identity.";
            }
            if (Longer(line.BatchNumber, 50) || Longer(line.HsnCode, 10) || Longer(line.DisplayUnit, 30))
            {
                return "sales-invoice: a line's text exceeds its limit.";
            }
            // The stock quantity, the displayed quantity and the conversion factor must all be
            // strictly positive; zero is refused like a negative value.
            if (line.Quantity.Value <= 0m)
            {
                return "sales-invoice: a line quantity must be positive.";
            }
            if (line.DisplayQuantity.Value <= 0m || line.BaseUnitsPerDisplayUnit.Value <= 0m)
            {
                return "sales-invoice: a line's displayed quantity conversion is invalid.";
            }
            // Rates, values and discounts may be zero but never negative, and the discount percent
            // must lie between 0 and 100 inclusive.
            if (line.Rate.Value < 0m
                || line.Taxable.Value < 0m
                || line.LineTotal.Value < 0m)
            {
                return "sales-invoice: a line carries a negative amount.";
            }
            if (line.DisplayRate.Value < 0m
                || line.DisplayMrp.Value < 0m
                || line.DiscountAmount.Value < 0m
                || line.AllocatedBillDiscount.Value < 0m
                || line.CompositionTurnover.Value < 0m
                || line.DiscountPercent.Value < 0m || line.DiscountPercent.Value > 100m)
            {
                return "sales-invoice: a line carries an invalid rate or discount.";
            }
            // Each tax rate must lie between 0 and 100 inclusive; the amounts are checked against
            // these rates further down, by recomputing them.
            if (line.CgstRate.Value < 0m || line.CgstRate.Value > 100m
                || line.SgstRate.Value < 0m || line.SgstRate.Value > 100m
                || line.IgstRate.Value < 0m || line.IgstRate.Value > 100m
                || line.CessRate.Value < 0m || line.CessRate.Value > 100m)
            {
                return "sales-invoice: a line carries an invalid tax rate.";
            }
            if (line.CgstAmount.Value < 0m
                || line.SgstAmount.Value < 0m
                || line.IgstAmount.Value < 0m
                || line.CessAmount.Value < 0m)
            {
                return "sales-invoice: a line carries a negative tax.";
            }

            // The displayed quantity and the stock quantity are two readings of one number; they may not disagree, and
            // a difference is refused rather than reconciled, because a reconciled difference is a difference nobody
            // sees
            var displayedBase = Math.Round(
                line.DisplayQuantity.Value * line.BaseUnitsPerDisplayUnit.Value,
                3,
                MidpointRounding.AwayFromZero);
            // Both sides are rounded to three decimals before they are compared; for example 2
            // displayed boxes of 12 units each give 24, which must equal a stock quantity of 24.
            if (displayedBase != Math.Round(line.Quantity.Value, 3, MidpointRounding.AwayFromZero))
            {
                return "sales-invoice: a line's displayed quantity does not equal its stock quantity.";
            }

            // Recomputed from quantity, rate and percent, to the paisa
            var grossBeforeDiscount = line.Quantity.Value * line.Rate.Value;
            // For example, a quantity of 3 at a rate of 100.00 with a 10 percent discount gives
            // 300.00 gross, so DiscountAmount must be 30.00.
            if (Differs(Rounding.Money(grossBeforeDiscount * line.DiscountPercent.Value / 100m), line.DiscountAmount))
            {
                return "sales-invoice: a line discount does not match quantity, rate and percent.";
            }

            // The first computation uses the line's own quantity, rate, discount percent and price
            // tax mode, and only its LineTotal is kept, as the line's value before the bill
            // discount is taken out.
            var gross = calculator.ComputeLine(
                line.Quantity.Value,
                line.Rate.Value,
                line.DiscountPercent.Value,
                taxType,
                line.CgstRate.Value,
                line.SgstRate.Value,
                line.IgstRate.Value,
                line.CessRate.Value,
                (SalePriceTaxMode)line.SalePriceTaxMode).LineTotal;
            // A net value of exactly zero is allowed, so a line whose whole value is absorbed by
            // the bill discount still passes this check.
            var netValue = Rounding.Money(gross - line.AllocatedBillDiscount.Value);
            if (netValue < 0m)
            {
                return "sales-invoice: a line's allocated bill discount is more than its value.";
            }

            // The discounted value, tax included, is split into its tax base and taxes once, with no
            // further discount, as TaxCalculationService spreads a bill discount.
            var line_ = calculator.ComputeLine(
                1,
                netValue,
                0m,
                taxType,
                line.CgstRate.Value,
                line.SgstRate.Value,
                line.IgstRate.Value,
                line.CessRate.Value,
                SalePriceTaxMode.Inclusive);
            if (Differs(line_.Taxable, line.Taxable)
                || Differs(line_.CgstAmount, line.CgstAmount)
                || Differs(line_.SgstAmount, line.SgstAmount)
                || Differs(line_.IgstAmount, line.IgstAmount)
                || Differs(line_.CessAmount, line.CessAmount)
                || Differs(line_.LineTotal, line.LineTotal))
            {
                return "sales-invoice: a line's quantity, rate, discount and tax arithmetic disagree.";
            }
            // The stored total must also equal the stored taxable value plus the four stored
            // taxes, independently of the recomputation above.
            if (Differs(
                Rounding.Money(line.Taxable.Value + line.CgstAmount.Value + line.SgstAmount.Value
                    + line.IgstAmount.Value + line.CessAmount.Value),
                line.LineTotal))
            {
                return "sales-invoice: a line total does not equal its taxable value plus tax.";
            }

            // A line taxed one way never also carries the other way's tax
            if (line.IgstAmount.Value > 0m && (line.CgstAmount.Value > 0m || line.SgstAmount.Value > 0m))
            {
                return "sales-invoice: a line mixes IGST with CGST/SGST.";
            }
            // Only the two named tax types are tied to their tax heads here; a line under any
            // other defined type is held to neither rule.
            if (taxType == TaxType.IntraState && line.IgstAmount.Value != 0m)
            {
                return "sales-invoice: an intra-state line carries IGST.";
            }
            if (taxType == TaxType.InterState && (line.CgstAmount.Value != 0m || line.SgstAmount.Value != 0m))
            {
                return "sales-invoice: an inter-state line carries CGST or SGST.";
            }
        }

        // Null tells ValidateCore that every line passed; any other value is the message for the
        // first line that failed.
        return null;
    }

    /// <summary>True when a computed money amount and the amount the command claims disagree in the paisa.</summary>
    private static bool Differs(decimal computed, DecimalText claimed)
        => Rounding.Money(computed) != Rounding.Money(claimed.Value);

    /// <summary>True when a text field is longer than its stated limit. Absent text is never too long.</summary>
    private static bool Longer(string? value, int limit) => value is not null && value.Length > limit;

    /// <summary>Turns an empty text field into an absent one, so the payload does not carry the difference.</summary>
    private static string? Snapshot(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;
}
