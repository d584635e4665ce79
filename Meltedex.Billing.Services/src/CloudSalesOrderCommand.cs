/*
 * Serializes, reads back and checks the version-1 sales order snapshot that is uploaded to the
 * cloud firm. Validate runs its checks in a fixed order: identities, date and revisions, then text
 * lengths, document kind, completion state, numbering lease, line count, per-line arithmetic and
 * finally the serialized size. It returns the first failure it meets. Serialize and the size check
 * share one set of JSON options, so the limit is measured on the exact payload that would be
 * queued.
 */
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public static class CloudSalesOrderCommand
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The same instance
    /// is used for writing, reading and measuring.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Serialize(SalesOrderSnapshotV1 command) => JsonSerializer.Serialize(command, Json);

    public static bool TryDeserialize(string json, out SalesOrderSnapshotV1 command)
    {
        try
        {
            // Deserialize yields null for the JSON literal null, which the null-forgiving operator
            // hides; the next line turns that into false. Only JsonException is caught, so a null
            // json argument still throws ArgumentNullException.
            command = JsonSerializer.Deserialize<SalesOrderSnapshotV1>(json, Json)!;
            return command is not null;
        }
        catch (JsonException)
        {
            command = null!;
            return false;
        }
    }

    public static Result Validate(SalesOrderSnapshotV1 command)
    {
        // Rejecting long.MaxValue keeps ExpectedRevision + 1 from overflowing. Revision must be
        // exactly one step ahead, so an expected revision of 3 needs revision 4.
        if (command is null || command.OrderSyncId == Guid.Empty || command.CloudFirmId == Guid.Empty
            || command.DeviceId == Guid.Empty || command.FinancialYearSyncId == Guid.Empty
            || command.PartySyncId == Guid.Empty || command.OrderDate == default
            || command.ExpectedRevision < 0 || command.ExpectedRevision == long.MaxValue
            || command.Revision != command.ExpectedRevision + 1)
            return Result.Fail("sales-order: an identity, date or revision is invalid.");
        if (string.IsNullOrWhiteSpace(command.OrderNumber) || command.OrderNumber.Length > 50
            || command.Narration?.Length > 500
            || command.VehicleNumber?.Length > 500
            || command.QuotedAs?.Length > 50)
            return Result.Fail("sales-order: a text value is missing or too long.");
        // Quotation and challan exclude each other. ValidUntil is present exactly when the
        // document is a quotation, and ChallanReason exactly when it is a challan. A vehicle
        // number is allowed only on challans.
        if (!Enum.IsDefined(typeof(OrderStatus), command.Status)
            || command.IsQuotation && command.IsDeliveryChallan
            || command.IsQuotation != (command.ValidUntil is not null)
            || command.IsDeliveryChallan != (command.ChallanReason is not null)
            || (command.ChallanReason is { } reason && !Enum.IsDefined(typeof(DeliveryChallanReason), reason))
            || !command.IsDeliveryChallan && command.VehicleNumber is not null)
            return Result.Fail("sales-order: the document kind or state is invalid.");
        var status = (OrderStatus)command.Status;
        // PartiallyReceived, a purchase-order state, is never accepted. Converted requires a
        // converted bill id, and every other status forbids one; Guid.Empty is refused as a bill id.
        if (status == OrderStatus.PartiallyReceived
            || (status == OrderStatus.Converted) != (command.ConvertedInvoiceSyncId is not null)
            || command.ConvertedInvoiceSyncId == Guid.Empty)
            return Result.Fail("sales-order: the completion state does not match its bill.");
        // Expected revision 0 marks a document's first upload, which must carry a series
        // assignment id.
        if (command.ExpectedRevision == 0L && command.SeriesAssignmentId is null)
            return Result.Fail("sales-order: a new document has no numbering lease.");
        if (command.Lines is null || command.Lines.Count is < 1 or > 500)
            return Result.Fail("sales-order: the line count is invalid.");
        foreach (var line in command.Lines)
        {
            if (line is null || line.ItemSyncId == Guid.Empty || line.Quantity.Value <= 0 || line.Rate.Value < 0
                || line.DisplayQuantity.Value <= 0 || line.DisplayRate.Value < 0
                || line.DisplayMrp.Value < 0 || line.BaseUnitsPerDisplayUnit.Value <= 0)
                return Result.Fail("sales-order: a line is invalid.");
            var discount = line.DiscountPercent.Value;
            // Quantity must be DisplayQuantity times a whole BaseUnitsPerDisplayUnit; for example,
            // display quantity 2 with 12 base units gives 24. Rate must be within 0.00005 of the
            // rounded DisplayRate / base units, so 120 / 12 gives 10. DiscountAmount must equal
            // Rounding.Money(24 × 10 × 5 / 100) = 12 at a 5% discount.
            if (discount is < 0 or > 100
                || line.DiscountAmount.Value < 0
                || line.DisplayUnit?.Length > 50
                || line.BaseUnitsPerDisplayUnit.Value != decimal.Truncate(line.BaseUnitsPerDisplayUnit.Value)
                || line.Quantity.Value != line.DisplayQuantity.Value * line.BaseUnitsPerDisplayUnit.Value
                || Math.Abs(line.Rate.Value - PackUnitService.RoundRate(line.DisplayRate.Value / line.BaseUnitsPerDisplayUnit.Value)) > .00005m
                || line.DiscountAmount.Value != Rounding.Money(line.Quantity.Value * line.Rate.Value * discount / 100m)
                || NumericRules.HasMoreThan(line.Quantity.Value, 4)
                || NumericRules.HasMoreThan(line.Rate.Value, 4)
                || NumericRules.HasMoreThan(discount, 2))
                return Result.Fail("sales-order: a line is invalid.");
        }
        // The whole command is serialized again and measured in UTF-8 bytes, with a cap of
        // 262,144.
        if (System.Text.Encoding.UTF8.GetByteCount(Serialize(command)) > 256 * 1024)
            return Result.Fail("sales-order: the command exceeds the upload limit.");
        return Result.Ok();
    }
}
