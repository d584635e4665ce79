/*
 * Gives sales-return commands one JSON form and checks them before synchronization. Serialize and
 * TryDeserialize share one options instance, so written and read payloads agree. Validate runs its
 * checks in a fixed order and returns the first failure: GSTIN snapshot, identities, header, line
 * count and duplicates, allocations, the cash rule, each line, then totals. Its last step measures
 * the output of Serialize, so it checks the size of the exact text that would travel.
 */
using System.Text;
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// The single canonical spelling of a sales return's command, together with its field-level validation.
/// </summary>
public static class CloudSalesReturnCommand
{
    /// <summary>
    /// The single spelling of the envelope payload. Web defaults - camelCase keys and case-insensitive reads - so
    /// every caller serializes a given command to the same bytes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Writes the canonical spelling of a command.</summary>
    public static string Serialize(SalesReturnCommandV1 command) => JsonSerializer.Serialize(command, Json);

    /// <summary>
    /// Reads a command back out of an envelope payload. Malformed JSON yields <see langword="false"/> rather than an
    /// exception.
    /// </summary>
    public static bool TryDeserialize(string json, out SalesReturnCommandV1 command)
    {
        // The out parameter must be assigned on the exception path too, so callers may rely only
        // on the return value, never on command after a false result.
        command = null!;
        try { command = JsonSerializer.Deserialize<SalesReturnCommandV1>(json, Json)!; }
        catch (JsonException) { return false; }
        // A payload that is the JSON literal null deserializes without throwing, so this null
        // check also turns that case into false.
        return command is not null;
    }

    /// <summary>
    /// Field-level validation on the command exactly as it travels. It checks shape, identity, and internal
    /// arithmetic only.
    /// </summary>
    public static Result Validate(SalesReturnCommandV1 command)
    {
        if (!FirmGstIdentity.IsSafeSnapshot(command.FirmGstinSnapshot))
            return Result.Fail("Invalid firm GSTIN snapshot.");

        // An all-empty Guid or a default NoteDate counts as a missing identity, so a command with
        // any of these unset fails here before any other field is checked.
        if (command.NoteSyncId == Guid.Empty || command.CloudFirmId == Guid.Empty || command.DeviceId == Guid.Empty
            || command.SeriesAssignmentId == Guid.Empty || command.FinancialYearSyncId == Guid.Empty
            || command.PartySyncId == Guid.Empty || command.OriginalInvoiceSyncId == Guid.Empty
            || command.NoteDate == default)
            return Result.Fail("The sales return is missing an identity.");

        // A null Narration passes, because a null length compared with 500 is false.
        // Enum.IsDefined rejects numeric values that match no named member, such as an
        // out-of-range number read from JSON.
        if (string.IsNullOrWhiteSpace(command.NoteNumber) || command.NoteNumber.Length > 16
            || command.Narration?.Length > 500 || command.PlaceOfSupplyStateCode.Length != 2
            || !Enum.IsDefined((RefundMode)command.RefundMode) || !Enum.IsDefined((TaxType)command.TaxType)
            || !Enum.IsDefined((GstScheme)command.GstScheme) || !Enum.IsDefined((CompositionCategory)command.CompositionCategory))
            return Result.Fail("The sales return header is malformed.");

        // A return needs between 1 and 200 lines, so an empty return fails here.
        int lineCount = command.Lines.Count;
        if (lineCount is < 1 or > 200)
            return Result.Fail("The sales return has an invalid line count.");
        if (command.Lines.GroupBy(x => x.OriginalInvoiceLineNumber).Any(x => x.Count() != 1))
            return Result.Fail("The same original bill line appears twice in the return.");
        // Allocations may be empty, but when present there must be at most 200, one per invoice,
        // each positive, and together no more than GrandTotal. For example, 600 and 500 against a
        // GrandTotal of 1000 fail.
        if (command.Allocations.Count > 200
            || command.Allocations.GroupBy(x => x.InvoiceSyncId).Any(x => x.Count() != 1)
            || command.Allocations.Any(x => x.InvoiceSyncId == Guid.Empty || x.Amount.Value <= 0)
            || command.Allocations.Sum(x => x.Amount.Value) > command.GrandTotal.Value)
            return Result.Fail("The sales return allocations are malformed.");

        // Both sides pass through Rounding.Money, so differences that vanish under that rounding
        // count as equal.
        bool Equal(decimal claimed, decimal actual) => Rounding.Money(claimed) == Rounding.Money(actual);
        // A cash refund must carry no allocations at all.
        if (command.RefundMode == (int)RefundMode.Cash && command.Allocations.Count != 0)
            return Result.Fail("A cash refund cannot settle an invoice.");

        for (int i = 0; i < command.Lines.Count; i++)
        {
            SalesReturnLineV1 line = command.Lines[i];
            // LineNumber must run 1, 2, 3 in list order, and every amount must be non-negative.
            // The line total must equal taxable plus CGST, SGST, IGST and cess after rounding: 100
            // + 9 + 9 with total 118 passes, and total 119 fails.
            if (line.LineNumber != i + 1 || line.OriginalInvoiceLineNumber < 1 || line.ItemSyncId == Guid.Empty
                || line.UnitSyncId == Guid.Empty || line.Quantity.Value <= 0 || line.Rate.Value < 0
                || !Enum.IsDefined((SalePriceTaxMode)line.SalePriceTaxMode) || line.DisplayUnit?.Length > 30
                || line.HsnCode?.Length > 10 || line.BatchNumber?.Length > 50
                || new[] { line.Taxable.Value, line.CgstAmount.Value, line.SgstAmount.Value,
                           line.IgstAmount.Value, line.CessAmount.Value, line.LineTotal.Value,
                           line.AllocatedBillDiscount.Value, line.CompositionTurnover.Value }.Any(x => x < 0)
                || Rounding.Money(line.Taxable.Value + line.CgstAmount.Value + line.SgstAmount.Value
                                  + line.IgstAmount.Value + line.CessAmount.Value) != Rounding.Money(line.LineTotal.Value))
                return Result.Fail("A sales return line is malformed.");
        }

        // Each header total must equal the sum over its lines. The grand total also adds RoundOff:
        // line totals 118 and 59.40 with a round-off of 0.60 give 178.
        if (!Equal(command.TotalTaxable.Value, command.Lines.Sum(x => x.Taxable.Value))
            || !Equal(command.TotalCgst.Value, command.Lines.Sum(x => x.CgstAmount.Value))
            || !Equal(command.TotalSgst.Value, command.Lines.Sum(x => x.SgstAmount.Value))
            || !Equal(command.TotalIgst.Value, command.Lines.Sum(x => x.IgstAmount.Value))
            || !Equal(command.TotalCess.Value, command.Lines.Sum(x => x.CessAmount.Value))
            || !Equal(command.BillDiscount.Value, command.Lines.Sum(x => x.AllocatedBillDiscount.Value))
            || !Equal(command.CompositionTurnover.Value, command.Lines.Sum(x => x.CompositionTurnover.Value))
            || !Equal(command.GrandTotal.Value, command.Lines.Sum(x => x.LineTotal.Value) + command.RoundOff.Value))
            return Result.Fail("The sales return totals do not add up.");

        // The limit counts UTF-8 bytes (256 KiB), not characters, so non-ASCII text in narration
        // or names uses more of it.
        return Encoding.UTF8.GetByteCount(Serialize(command)) <= 262_144
            ? Result.Ok()
            : Result.Fail("The sales return is too large to synchronize.");
    }
}
