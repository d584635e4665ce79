/*
 * Builds a versioned purchase-invoice command from a local invoice and its prebuilt lines,
 * converts it to and from Web-style JSON, and validates a received command. Validate runs a fixed
 * sequence of checks and returns the first failure. Identities and text limits come first, then
 * classification and the line walk, where each line is recomputed through the shared tax service.
 * Header totals, grand total, payment split and the credit flag follow, and the serialized size is
 * checked last. Build and BuildLine carry amounts as DecimalText and pass optional text through
 * Snapshot, which trims it and turns blank text into null.
 */
using System.Text;
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

// ---------------------------------------------------------------------------
// The purchase-invoice half of the cloud sync path: builds the command from a
// local purchase invoice, serializes it, and validates a received command by
// recomputing its arithmetic.
// ---------------------------------------------------------------------------

public static class CloudPurchaseInvoiceCommand
{
    // Web-style: camelCase members.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One shared TaxCalculationService that ValidateCore uses to recompute every line of every
    /// command it checks.
    /// </summary>
    private static readonly TaxCalculationService Tax = new();

    // ------------------------------------------------------------------ build

    public static PurchaseInvoiceCommandV1 Build(
        PurchaseInvoice invoice,
        Guid invoiceSyncId,
        Guid cloudFirmId,
        Guid deviceId,
        Guid seriesAssignmentId,
        Guid financialYearSyncId,
        Guid partySyncId,
        IReadOnlyList<PurchaseInvoiceLineV1> lines,
        IReadOnlyDictionary<int, Guid>? paymentLedgerSyncIds = null) => new(
        invoiceSyncId,
        cloudFirmId,
        deviceId,
        seriesAssignmentId,
        invoice.InvoiceNumber,
        DateOnly.FromDateTime(invoice.InvoiceDate),
        financialYearSyncId,
        partySyncId,
        Snapshot(invoice.SupplierInvoiceNumber),
        invoice.SupplierInvoiceDate is { } supplierInvoiceDate ? DateOnly.FromDateTime(supplierInvoiceDate) : null,
        Snapshot(invoice.DeliveryChallanNumber),
        invoice.DeliveryChallanDate is { } deliveryChallanDate ? DateOnly.FromDateTime(deliveryChallanDate) : null,
        invoice.PlaceOfSupplyStateCode,
        (int)invoice.TaxType,
        (int)invoice.GstSchemeSnapshot,
        invoice.IsReverseCharge,
        invoice.IsInputTaxCreditEligible,
        (int)invoice.PaymentMode,
        invoice.IsCredit,
        invoice.CreditDays,
        Snapshot(invoice.Narration),
        new DecimalText(invoice.TotalTaxable),
        new DecimalText(invoice.TotalCgst),
        new DecimalText(invoice.TotalSgst),
        new DecimalText(invoice.TotalIgst),
        new DecimalText(invoice.TotalCess),
        new DecimalText(invoice.RoundOff),
        new DecimalText(invoice.GrandTotal),
        new DecimalText(invoice.PaidNowAmount),
        lines,
        invoice.PaymentParts
            .Select(x => new PurchaseInvoicePaymentV1(
                (int)x.PaymentMode,
                new DecimalText(x.Amount),
                // LedgerId is this device's local id; it is resolved to its sync id
                // through the map the caller supplies. Null where the part carries no ledger.
                x.LedgerId is { } paidThrough ? paymentLedgerSyncIds![paidThrough] : null))
            .ToList(),
        invoice.FirmGstinSnapshot);

    /// <summary>
    /// The caller chooses lineNumber, but Validate accepts a list only if the numbers run 1, 2, 3…
    /// in list order, so lines must be numbered by their position in the list given to Build.
    /// </summary>
    public static PurchaseInvoiceLineV1 BuildLine(
        PurchaseInvoiceItem line,
        int lineNumber,
        Guid itemSyncId,
        Guid unitSyncId,
        Guid? batchSyncId,
        decimal batchMrp) => new(
        lineNumber,
        itemSyncId,
        unitSyncId,
        batchSyncId,
        Snapshot(line.BatchNumber),
        line.BatchExpiry is { } batchExpiry ? DateOnly.FromDateTime(batchExpiry) : null,
        // The batch MRP as supplied by the caller for this line.
        new DecimalText(batchMrp),
        Snapshot(line.HsnCode),
        new DecimalText(line.Quantity),
        new DecimalText(line.Rate),
        new DecimalText(line.DiscountPercent),
        new DecimalText(line.DiscountAmount),
        new DecimalText(line.DisplayQuantity),
        Snapshot(line.DisplayUnit),
        new DecimalText(line.DisplayRate),
        new DecimalText(line.DisplayMrp),
        new DecimalText(line.BaseUnitsPerDisplayUnit),
        new DecimalText(line.Taxable),
        new DecimalText(line.CgstRate),
        new DecimalText(line.SgstRate),
        new DecimalText(line.IgstRate),
        new DecimalText(line.CessRate),
        new DecimalText(line.CgstAmount),
        new DecimalText(line.SgstAmount),
        new DecimalText(line.IgstAmount),
        new DecimalText(line.CessAmount),
        new DecimalText(line.LineTotal));

    // ------------------------------------------------------------------ json

    public static string Serialize(PurchaseInvoiceCommandV1 command) => JsonSerializer.Serialize(command, Json);

    /// <summary>
    /// Only JsonException is caught; other exceptions from the serializer, such as a null json
    /// string, reach the caller.
    /// </summary>
    public static bool TryDeserialize(string json, out PurchaseInvoiceCommandV1? command)
    {
        try
        {
            command = JsonSerializer.Deserialize<PurchaseInvoiceCommandV1>(json, Json);
            // JSON consisting of the literal null deserializes to a null command, so this returns
            // false without throwing.
            return command is not null;
        }
        catch (JsonException)
        {
            command = null;
            return false;
        }
    }

    // ---------------------------------------------------------------- validate

    // The inverse of build: a command whose fields or arithmetic do not hold is refused.
    public static Result Validate(PurchaseInvoiceCommandV1 command)
    {
        // Any other exception from ValidateCore reaches the caller; only overflow is turned into a
        // Result.
        try { return ValidateCore(command); }
        catch (OverflowException)
        {
            // A decimal near decimal.MaxValue, times a quantity, overflows
            // when recomputed. That comes back as a failure, not an exception.
            return Result.Fail("purchase-invoice: a numeric value is outside the supported range.");
        }
    }

    /// <summary>
    /// The checks run in a fixed order, and the first that fails decides the message, so an invoice
    /// with several faults reports only the earliest.
    /// </summary>
    private static Result ValidateCore(PurchaseInvoiceCommandV1 command)
    {
        // Validate can be called with a null reference, which is refused here before any member is
        // read.
        if (command is null)
        {
            return Result.Fail("purchase-invoice: the command is empty.");
        }

        // The firm's own GSTIN, checked first, before any amount arithmetic runs.
        if (!FirmGstIdentity.IsSafeSnapshot(command.FirmGstinSnapshot))
        {
            return Result.Fail("purchase-invoice: invalid firm GSTIN snapshot.");
        }

        // Every sync identity must be set; an all-zero Guid counts as missing.
        if (command.InvoiceSyncId == Guid.Empty
            || command.CloudFirmId == Guid.Empty
            || command.DeviceId == Guid.Empty
            || command.SeriesAssignmentId == Guid.Empty
            || command.FinancialYearSyncId == Guid.Empty
            || command.PartySyncId == Guid.Empty)
        {
            return Result.Fail("purchase-invoice: an identity is missing.");
        }

        // The internal number must have 1 to 16 UTF-16 characters and cannot be whitespace only.
        if (string.IsNullOrWhiteSpace(command.InvoiceNumber) || command.InvoiceNumber.Length > 16)
        {
            return Result.Fail("purchase-invoice: the internal number is missing or too long.");
        }

        // Longer treats null as within limits, so the optional text fields pass when absent.
        if (Longer(command.SupplierInvoiceNumber, 100)
            || Longer(command.DeliveryChallanNumber, 100)
            || Longer(command.Narration, 500))
        {
            return Result.Fail("purchase-invoice: a text field exceeds its limit.");
        }

        // Exactly two ASCII digits: "07" passes, while "7", "007" or a code using non-ASCII digits
        // fails.
        if (command.PlaceOfSupplyStateCode is null
            || command.PlaceOfSupplyStateCode.Length != 2
            || command.PlaceOfSupplyStateCode.Any(x => !char.IsAsciiDigit(x)))
        {
            return Result.Fail("purchase-invoice: the place of supply is invalid.");
        }

        // The enums travel as ints, so an unknown value such as 99 is caught here before any cast
        // to the enum is relied on.
        if (!Enum.IsDefined(typeof(TaxType), command.TaxType)
            || !Enum.IsDefined(typeof(GstScheme), command.GstScheme)
            || !Enum.IsDefined(typeof(PaymentMode), command.PaymentMode))
        {
            return Result.Fail("purchase-invoice: a document classification is invalid.");
        }

        // Reverse-charge purchases are refused outright.
        if (command.IsReverseCharge)
        {
            return Result.Fail("purchase-invoice: reverse-charge purchases are not supported.");
        }

        // The client's input-tax-credit flag must equal what PurchaseTaxTreatment derives from the
        // scheme; the client cannot choose it independently.
        if (command.IsInputTaxCreditEligible != PurchaseTaxTreatment.IsInputTaxCreditEligible((GstScheme)command.GstScheme))
        {
            return Result.Fail("purchase-invoice: input-tax-credit treatment disagrees with the GST scheme.");
        }

        // Between 1 and 200 lines are accepted.
        if (command.Lines is null || command.Lines.Count == 0 || command.Lines.Count > 200)
        {
            return Result.Fail("purchase-invoice: the line count is invalid.");
        }

        // At most eight payment parts.
        if (command.Payments is null || command.Payments.Count > 8)
        {
            return Result.Fail("purchase-invoice: the payment split is invalid.");
        }

        // A ledger is meaningful only on a UPI payment part; a cash- or card-paid
        // split names none.
        if (command.Payments.Any(x => x.LedgerSyncId is { } anyId && (anyId == Guid.Empty || x.PaymentMode != (int)PaymentMode.Upi)))
        {
            return Result.Fail("purchase-invoice: only a UPI payment part may name a bank.");
        }

        // What the client says it paid per part, summed after the line walk.
        var claimedPaid = 0m;

        for (var i = 0; i < command.Lines.Count; i++)
        {
            var line = command.Lines[i];

            // LineNumber must equal the 1-based position, so lines numbered 1, 3 fail at the
            // second line, and duplicates fail too.
            if (line.LineNumber != i + 1
                || line.ItemSyncId == Guid.Empty
                || line.UnitSyncId == Guid.Empty
                || line.Quantity.Value <= 0m
                || line.Rate.Value < 0m
                || line.DiscountPercent.Value is < 0m or > 100m
                || line.BaseUnitsPerDisplayUnit.Value <= 0m
                || line.Taxable.Value < 0m
                || line.CgstRate.Value is < 0m or > 100m
                || line.SgstRate.Value is < 0m or > 100m
                || line.IgstRate.Value is < 0m or > 100m
                || line.CessRate.Value is < 0m or > 100m
                || line.CgstAmount.Value < 0m
                || line.SgstAmount.Value < 0m
                || line.IgstAmount.Value < 0m
                || line.CessAmount.Value < 0m)
            {
                return Result.Fail("purchase-invoice: a line is malformed.");
            }

            if (Longer(line.HsnCode, 10) || Longer(line.DisplayUnit, 30) || Longer(line.BatchNumber, 50))
            {
                return Result.Fail("purchase-invoice: a line text field exceeds its limit.");
            }

            // BatchNumber and BatchExpiry are a pair, and BatchMrp only means something
            // alongside one. A non-batch line carries none of the three, so a stray MRP
            // here would be read as a batch MRP it never had.
            if (!line.BatchSyncId.HasValue)
            {
                // A line with no batch id must have a blank batch number, no expiry and an MRP of
                // exactly zero.
                if (!(string.IsNullOrWhiteSpace(line.BatchNumber) && line.BatchExpiry == null && line.BatchMrp.Value == 0m))
                {
                    return Result.Fail("purchase-invoice: a non-batch line carries batch details.");
                }
            }
            else if (string.IsNullOrWhiteSpace(line.BatchNumber) || line.BatchExpiry == null || line.BatchMrp.Value < 0m)
            {
                return Result.Fail("purchase-invoice: a batch line is incomplete.");
            }

            // Every amount this class compares stays decimal.
            var lineTax = line.CgstAmount.Value + line.SgstAmount.Value + line.IgstAmount.Value + line.CessAmount.Value;
            // lineCess holds the rounded sum of all four tax amounts, not cess alone; the
            // line-total check below relies on that.
            var lineCess = Rounding.Money(lineTax);

            // An intra-state line carries no IGST, and an inter-state line no CGST or SGST.
            if (command.TaxType == (int)TaxType.IntraState && (line.IgstRate.Value != 0m || line.IgstAmount.Value != 0m)
                || command.TaxType == (int)TaxType.InterState && (line.CgstRate.Value != 0m || line.SgstRate.Value != 0m|| line.CgstAmount.Value != 0m || line.SgstAmount.Value != 0m))
            {
                return Result.Fail("purchase-invoice: a line uses tax from the wrong jurisdiction.");
            }

            // And the line's own arithmetic, against the rates and discount on the wire.
            var recomputed = Tax.ComputeLine(
                line.Quantity.Value,
                line.Rate.Value,
                line.DiscountPercent.Value,
                (TaxType)command.TaxType,
                line.CgstRate.Value,
                line.SgstRate.Value,
                line.IgstRate.Value,
                line.CessRate.Value,
                SalePriceTaxMode.Exclusive);

            // Each recomputed figure must match the wire value within Differs' tolerance. The
            // discount is quantity × rate × percent / 100: quantity 10 at rate 25 with 10% gives
            // 25.
            if (Differs(recomputed.Taxable, line.Taxable) || Differs(recomputed.CgstAmount, line.CgstAmount)
                || Differs(recomputed.SgstAmount, line.SgstAmount) || Differs(recomputed.IgstAmount, line.IgstAmount)
                || Differs(recomputed.CessAmount, line.CessAmount) || Differs(recomputed.LineTotal, line.LineTotal)
                || Differs(Rounding.Money(line.Quantity.Value * line.Rate.Value * line.DiscountPercent.Value / 100m), line.DiscountAmount))
            {
                return Result.Fail("purchase-invoice: a line disagrees with its rates or discount.");
            }

            // The line total is the taxable value plus its taxes.
            if (Differs(Rounding.Money(line.Taxable.Value + lineCess), line.LineTotal))
            {
                return Result.Fail("purchase-invoice: a line total does not add up.");
            }
        }

        // Recomputed, never referenced: a client that omits a header total or sends a
        // lying one is caught rather than believed.
        if (Differs(Rounding.Money(command.Lines.Sum(x => x.Taxable.Value)), command.TotalTaxable)
            || Differs(Rounding.Money(command.Lines.Sum(x => x.CgstAmount.Value)), command.TotalCgst)
            || Differs(Rounding.Money(command.Lines.Sum(x => x.SgstAmount.Value)), command.TotalSgst)
            || Differs(Rounding.Money(command.Lines.Sum(x => x.IgstAmount.Value)), command.TotalIgst)
            || Differs(Rounding.Money(command.Lines.Sum(x => x.CessAmount.Value)), command.TotalCess))
        {
            return Result.Fail("purchase-invoice: the header totals do not match the lines.");
        }

        // headerTax includes the taxable total as well as the four tax totals, so with RoundOff it
        // forms the grand total.
        var headerTax = command.TotalTaxable.Value + command.TotalCgst.Value + command.TotalSgst.Value + command.TotalIgst.Value + command.TotalCess.Value;

        // Example: taxable 1000, CGST 90, SGST 90 and round-off 0 require a grand total of 1180.
        if (Differs(Rounding.Money(headerTax + command.RoundOff.Value), command.GrandTotal))
        {
            return Result.Fail("purchase-invoice: the grand total does not add up.");
        }

        // Every part needs a defined mode and a strictly positive amount, so zero or negative
        // parts cannot offset each other.
        if (command.Payments.Any(x => !Enum.IsDefined(typeof(PaymentMode), x.PaymentMode) || x.Amount.Value <= 0m))
        {
            return Result.Fail("purchase-invoice: a payment part is invalid.");
        }

        // The sum is rounded once, after adding the raw part amounts.
        claimedPaid = Rounding.Money(command.Payments.Sum(x => x.Amount.Value));

        // The paid amount is the payment parts, recomputed and checked — a client that
        // claims a total different from its own parts is caught here.
        if (Differs(claimedPaid, command.PaidNowAmount) || claimedPaid > command.GrandTotal.Value + 0.005m)
        {
            return Result.Fail("purchase-invoice: the paid amount does not match its parts.");
        }

        // IsCredit must be true exactly when more than 0.005 remains due: 1180 paid in full
        // requires false, while 600 paid against 1180 leaves 580 and requires true.
        if (command.IsCredit != (command.GrandTotal.Value - claimedPaid > 0.005m))
        {
            return Result.Fail("purchase-invoice: the credit flag does not match the balance due.");
        }

        // The serialized command must fit the upload limit.
        if (Encoding.UTF8.GetByteCount(Serialize(command)) > 262_144)
        {
            return Result.Fail("purchase-invoice: the command exceeds the upload limit.");
        }

        // Reached only when every check above has passed.
        return Result.Ok();
    }

    /// <summary>
    /// Both sides are rounded with Rounding.Money before comparing, so values that round to 100.00
    /// and 100.01 differ by 0.01 and fail, while values that round alike pass.
    /// </summary>
    private static bool Differs(decimal actual, DecimalText claimed) =>
        Math.Abs(Rounding.Money(actual) - Rounding.Money(claimed.Value)) > 0.005m;

    /// <summary>
    /// A null value compares as not greater, so absent text never exceeds a limit.
    /// </summary>
    private static bool Longer(string? value, int ceiling) => value?.Length > ceiling;

    /// <summary>
    /// Whitespace-only or empty text becomes null and other text is trimmed, so the command never
    /// carries blank strings or padding from these fields.
    /// </summary>
    private static string? Snapshot(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
