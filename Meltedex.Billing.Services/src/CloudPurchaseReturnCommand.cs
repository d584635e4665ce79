/*
 * Turns purchase-return commands into JSON and back using the web-default options, and checks a
 * command against rules that need no database. Validate runs its checks in a fixed order and
 * returns a failure naming the first group that breaks. Its last step serializes the command
 * again, so the size limit applies to the same text that Serialize produces.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>Deterministic transport and validation for server-owned purchase-return posting.</summary>
public static class CloudPurchaseReturnCommand
{
    /// <summary>
    /// Serialize and TryDeserialize share these web defaults, so a written command reads back with
    /// the same camelCase property names.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Serializes the command with the same schema the cloud API accepts.</summary>
    /// <param name="command">The command to encode.</param>
    public static string Serialize(PurchaseReturnCommandV1 command) =>
        JsonSerializer.Serialize(command, Json);
    /// <summary>Attempts to read the versioned wire command.</summary>
    /// <param name="json">The JSON body.</param>
    /// <param name="command">Receives the command on success.</param>
    public static bool TryDeserialize(string json, out PurchaseReturnCommandV1? command)
    {
        command = null;
        // Malformed JSON throws JsonException, which becomes a false result.
        try { command = JsonSerializer.Deserialize<PurchaseReturnCommandV1>(json, Json); }
        catch (JsonException) { return false; }
        // The literal JSON body null deserializes without error to a null command, so this check
        // still reports failure.
        return command is not null;
    }

    /// <summary>Checks the invariants isolated from database state.</summary>
    /// <param name="command">The command to validate.</param>
    public static Result Validate(PurchaseReturnCommandV1 command)
    {
        if (!FirmGstIdentity.IsSafeSnapshot(command.FirmGstinSnapshot)) return Result.Fail("Invalid firm GSTIN snapshot.");
        // A NoteDate equal to default counts as an unset identity.
        if (command.NoteSyncId == System.Guid.Empty || command.CloudFirmId == System.Guid.Empty || command.DeviceId == System.Guid.Empty ||
            command.SeriesAssignmentId == System.Guid.Empty || command.FinancialYearSyncId == System.Guid.Empty || command.PartySyncId == System.Guid.Empty ||
            command.OriginalInvoiceSyncId == System.Guid.Empty || command.NoteDate == default)
            return Result.Fail("The purchase return is missing an identity.");
        // A null Narration passes because the lifted comparison is false. The three enums travel
        // as integers, so IsDefined rejects values outside each declared set.
        if (string.IsNullOrWhiteSpace(command.NoteNumber) || command.NoteNumber.Length > 16 || command.Narration?.Length > 500 ||
            command.PlaceOfSupplyStateCode.Length != 2 || !System.Enum.IsDefined(typeof(RefundMode), command.RefundMode) ||
            !System.Enum.IsDefined(typeof(TaxType), command.TaxType) || !System.Enum.IsDefined(typeof(GstScheme), command.GstScheme))
            return Result.Fail("The purchase return header is malformed.");
        // Each original invoice line may be returned only once.
        if (command.Lines.Count is < 1 or > 200 || command.Lines.GroupBy(x => x.OriginalInvoiceLineNumber).Any(x => x.Count() != 1))
            return Result.Fail("The purchase return lines are malformed.");
        // Allocations may be empty. For example, a grand total of 1000 with allocations of 600 and
        // 500 (1100) fails.
        if (command.Allocations.Count > 200 || command.Allocations.GroupBy(x => x.InvoiceSyncId).Any(x => x.Count() != 1) ||
            command.Allocations.Any(x => x.InvoiceSyncId == System.Guid.Empty || x.Amount.Value <= 0) || command.Allocations.Sum(x => x.Amount.Value) > command.GrandTotal.Value)
            return Result.Fail("The purchase return allocations are malformed.");
        // Claimed and computed totals are compared only after both pass through Rounding.Money.
        bool Equal(decimal claimed, decimal actual) => Rounding.Money(claimed) == Rounding.Money(actual);
        // A cash refund must carry no allocations at all.
        if (command.RefundMode == (int)RefundMode.Cash && command.Allocations.Count != 0) return Result.Fail("A cash refund cannot settle a purchase bill.");
        for (var i = 0; i < command.Lines.Count; i++)
        {
            var l = command.Lines[i];
            // LineNumber must run 1, 2, 3 in list order. LineTotal must equal taxable value plus
            // all taxes, e.g. 100 + 9 CGST + 9 SGST = 118.
            if (l.LineNumber != i + 1 || l.OriginalInvoiceLineNumber < 1 || l.ItemSyncId == System.Guid.Empty || l.UnitSyncId == System.Guid.Empty ||
                l.Quantity.Value <= 0 || l.Rate.Value < 0 || l.DisplayUnit?.Length > 30 || l.HsnCode?.Length > 10 || l.BatchNumber?.Length > 50 ||
                new[] { l.Taxable.Value, l.CgstAmount.Value, l.SgstAmount.Value, l.IgstAmount.Value, l.CessAmount.Value, l.LineTotal.Value }.Any(x => x < 0) ||
                Rounding.Money(l.Taxable.Value + l.CgstAmount.Value + l.SgstAmount.Value + l.IgstAmount.Value + l.CessAmount.Value) != Rounding.Money(l.LineTotal.Value))
                return Result.Fail("A purchase return line is malformed.");
        }
        // Each header total must match the sum over the lines. The grand total also adds RoundOff,
        // e.g. line totals of 118.40 with RoundOff -0.40 give 118.00.
        if (!Equal(command.TotalTaxable.Value, command.Lines.Sum(x => x.Taxable.Value)) || !Equal(command.TotalCgst.Value, command.Lines.Sum(x => x.CgstAmount.Value)) ||
            !Equal(command.TotalSgst.Value, command.Lines.Sum(x => x.SgstAmount.Value)) || !Equal(command.TotalIgst.Value, command.Lines.Sum(x => x.IgstAmount.Value)) ||
            !Equal(command.TotalCess.Value, command.Lines.Sum(x => x.CessAmount.Value)) ||
            !Equal(command.GrandTotal.Value, command.Lines.Sum(x => x.LineTotal.Value) + command.RoundOff.Value))
            return Result.Fail("The purchase return totals do not add up.");
        // The cap is 256 × 1024 = 262,144 UTF-8 bytes of the serialized command.
        if (Encoding.UTF8.GetByteCount(Serialize(command)) > 256 * 1024) return Result.Fail("The purchase return is too large to synchronize.");
        return Result.Ok();
    }
}
