/*
 * Converts purchase-order snapshots to and from web-style JSON and checks them before upload.
 * Validate runs its checks in a fixed order and returns the first failure: identities and
 * revision, text, dates, status, counts, each line, each receipt, status against received
 * quantities, and finally the byte size. The size check reuses Serialize, so it measures exactly
 * that output.
 */
using System.Text;
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public static class CloudPurchaseOrderCommand
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, shared by Serialize,
    /// TryDeserialize and the size check.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Serialize(PurchaseOrderSnapshotV1 command)
        => JsonSerializer.Serialize(command, Json);

    public static bool TryDeserialize(string json, out PurchaseOrderSnapshotV1 command)
    {
        try
        {
            // A literal JSON null deserializes to null despite the null-forgiving operator, and
            // the next line turns that into false.
            command = JsonSerializer.Deserialize<PurchaseOrderSnapshotV1>(json, Json)!;
            return command is not null;
        }
        catch (JsonException)
        {
            command = null!;
            return false;
        }
    }

    public static Result Validate(PurchaseOrderSnapshotV1 command)
    {
        // Revision must be exactly one past ExpectedRevision, so expected 4 requires 5;
        // long.MaxValue is refused because adding one would overflow.
        if (command is null || command.OrderSyncId == Guid.Empty || command.CloudFirmId == Guid.Empty ||
            command.DeviceId == Guid.Empty || command.FinancialYearSyncId == Guid.Empty ||
            command.SupplierSyncId == Guid.Empty || command.OrderDate == default ||
            command.ExpectedRevision < 0 || command.ExpectedRevision == long.MaxValue ||
            command.Revision != command.ExpectedRevision + 1)
            return Result.Fail("purchase-order: an identity, date or revision is invalid.");
        if (string.IsNullOrWhiteSpace(command.OrderNumber) || command.OrderNumber.Length > 50 ||
            command.Narration?.Length > 500)
            return Result.Fail("purchase-order: a text value is missing or too long.");
        if (command.ExpectedDate is { } due && due < command.OrderDate)
            return Result.Fail("purchase-order: expected delivery precedes the order date.");
        if (!Enum.IsDefined(typeof(OrderStatus), command.Status))
            return Result.Fail("purchase-order: the state is invalid.");
        // ExpectedRevision 0 marks a new order, which must carry a SeriesAssignmentId; later
        // revisions may omit it.
        if (command.ExpectedRevision == 0 && command.SeriesAssignmentId is null)
            return Result.Fail("purchase-order: a new document has no numbering lease.");
        if (command.Lines is null || command.Lines.Count is < 1 or > 500 || command.Receipts is null || command.Receipts.Count > 500)
            return Result.Fail("purchase-order: the line or receipt count is invalid.");

        foreach (var line in command.Lines)
        {
            // Quantity must equal display quantity times a whole pack size, and rate must match
            // display rate over pack size after RoundRate, within 0.00005; for example, 3 packs of
            // 12 at 60 give quantity 36 and rate 5.
            if (line is null || line.ItemSyncId == Guid.Empty || line.Quantity.Value <= 0 || line.ReceivedQuantity.Value < 0 ||
                line.Rate.Value < 0 || line.DisplayQuantity.Value <= 0 || line.DisplayRate.Value < 0 ||
                line.DisplayMrp.Value < 0 || line.BaseUnitsPerDisplayUnit.Value <= 0 ||
                line.DisplayUnit?.Length > 50 ||
                line.BaseUnitsPerDisplayUnit.Value != decimal.Truncate(line.BaseUnitsPerDisplayUnit.Value) ||
                line.Quantity.Value != line.DisplayQuantity.Value * line.BaseUnitsPerDisplayUnit.Value ||
                Math.Abs(line.Rate.Value - PackUnitService.RoundRate(line.DisplayRate.Value / line.BaseUnitsPerDisplayUnit.Value)) > 0.00005m ||
                NumericRules.HasMoreThan(line.Quantity.Value, 4) || NumericRules.HasMoreThan(line.ReceivedQuantity.Value, 4) ||
                NumericRules.HasMoreThan(line.Rate.Value, 4))
                return Result.Fail("purchase-order: a line is invalid.");
        }
        if (command.Receipts.Any(x => x is null || x.PurchaseInvoiceSyncId == Guid.Empty ||
                x.ReceivedOn == default || x.Quantity.Value <= 0 || NumericRules.HasMoreThan(x.Quantity.Value, 4)) ||
            command.Receipts.Select(x => x.PurchaseInvoiceSyncId).Distinct().Count() != command.Receipts.Count)
            return Result.Fail("purchase-order: a receipt is invalid.");
        var state = (OrderStatus)command.Status;
        var receiptsPresent = command.Lines.Any(x => x.ReceivedQuantity.Value > 0);
        // A line counts as fully received within 0.0005 of its quantity, so 9.9996 of 10 passes.
        var fullyReceived = command.Lines.All(x => x.ReceivedQuantity.Value >= x.Quantity.Value - 0.0005m);
        // Pending allows no receipts, PartiallyReceived needs some lines received but not all, and
        // Converted needs every line fully received. ConvertedPurchaseInvoiceSyncId must be null without receipts
        // and otherwise equal the last receipt's invoice. Receipt quantities must sum exactly to
        // the lines' received quantities.
        var validState = !(
            (state == OrderStatus.Pending && receiptsPresent) ||
            (state == OrderStatus.PartiallyReceived && (!receiptsPresent || fullyReceived)) ||
            (state == OrderStatus.Converted && !fullyReceived) ||
            (command.Receipts.Count == 0 && command.ConvertedPurchaseInvoiceSyncId is not null) ||
            (command.Receipts.Count > 0 && command.ConvertedPurchaseInvoiceSyncId != command.Receipts[^1].PurchaseInvoiceSyncId) ||
            command.ConvertedPurchaseInvoiceSyncId == Guid.Empty ||
            command.Receipts.Sum(x => x.Quantity.Value) != command.Lines.Sum(x => x.ReceivedQuantity.Value));
        if (!validState)
            return Result.Fail("purchase-order: receipts do not match its state.");
        // The limit is 256 KiB of UTF-8, so non-ASCII text costs more bytes than characters.
        if (Encoding.UTF8.GetByteCount(Serialize(command)) > 262144)
            return Result.Fail("purchase-order: the command exceeds the upload limit.");
        return Result.Ok();
    }
}
