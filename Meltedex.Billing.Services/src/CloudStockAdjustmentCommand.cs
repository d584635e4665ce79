/*
 * Defines the JSON payloads for cloud stock-adjustment and stock-count commands and checks them
 * before they are queued. Both classes use the same shape: serialize with web JSON defaults,
 * deserialize while turning bad JSON into a false return, and validate by returning the first rule
 * that fails as a failed Result. The posting services build a command, call Validate, and enqueue
 * the serialized text only on success.
 */
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>Payload shape for <c>stock-adjustment.create.v1</c>. Opening stock
/// creation uses <c>data-proposal.v1</c>, where the proposal identity is also
/// the stock transaction identity.</summary>
public static class CloudStockAdjustmentCommand
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Serialize(StockAdjustmentCommandV1 command) =>
        JsonSerializer.Serialize(command, Json);

    /// <summary>
    /// Returns false both for malformed JSON and for a JSON literal null. In either case the out
    /// value is null.
    /// </summary>
    public static bool TryDeserialize(string json, out StockAdjustmentCommandV1? command)
    {
        try
        {
            command = JsonSerializer.Deserialize<StockAdjustmentCommandV1>(json, Json);
            return command is not null;
        }
        catch (JsonException)
        {
            command = null;
            return false;
        }
    }

    /// <summary>
    /// The null check matters even though the parameter is non-nullable, because TryDeserialize can
    /// yield a null command. Checks run in a fixed order, and only the first failure is reported.
    /// </summary>
    public static Result Validate(StockAdjustmentCommandV1 command)
    {
        const int reasonLimit = 200;
        if (command is null)
            return Result.Fail("stock-adjustment: the command is empty.");
        // A default AdjustmentDate is rejected along with empty ids, so every identity and the
        // date must be set explicitly.
        if (command.AdjustmentSyncId == Guid.Empty ||
            command.CloudFirmId == Guid.Empty ||
            command.DeviceId == Guid.Empty ||
            command.ItemSyncId == Guid.Empty ||
            command.BatchSyncId == Guid.Empty ||
            command.AdjustmentDate == default)
        {
            return Result.Fail("stock-adjustment: an identity or date is missing.");
        }
        // The delta may be positive or negative but never zero. It must also pass
        // NumericRules.HasMoreThan with a limit of 3.
        if (command.QuantityDelta.Value == 0 ||
            NumericRules.HasMoreThan(command.QuantityDelta.Value, 3))
        {
            return Result.Fail("stock-adjustment: the quantity is invalid.");
        }
        // A rate of zero is allowed and a negative rate is not. The rate's HasMoreThan limit is 4
        // rather than 3.
        if (command.Rate.Value < 0 || NumericRules.HasMoreThan(command.Rate.Value, 4))
            return Result.Fail("stock-adjustment: the rate is invalid.");
        // The length is counted in UTF-16 characters, so a 200-character reason passes and a
        // 201-character one fails.
        if (string.IsNullOrWhiteSpace(command.Reason) ||
            command.Reason.Length > reasonLimit)
        {
            return Result.Fail("stock-adjustment: the reason is missing or too long.");
        }
        // Both GST codes are optional. When present, each must equal the numeric value of a
        // defined member of its enum, so an out-of-range cast such as 99 fails here.
        if (command.GstReversalReasonCode is { } reversal &&
            !Enum.IsDefined(typeof(StockAdjustmentReason), reversal))
        {
            return Result.Fail("stock-adjustment: the GST reason is invalid.");
        }
        if (command.GstSchemeCode is { } scheme &&
            !Enum.IsDefined(typeof(GstScheme), scheme))
            return Result.Fail("stock-adjustment: the GST scheme is invalid.");
        return Result.Ok();
    }
}

/// <summary>Payload shape for the atomic <c>stock-count.create.v1</c>
/// command. The local app posts every changed line in the same local
/// transaction that creates this one cloud command; cloud replay recreates all
/// lines from this single validated command.</summary>
public static class CloudStockCountCommand
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Serialize(StockCountCreateCommandV1 command) =>
        JsonSerializer.Serialize(command, Json);

    public static bool TryDeserialize(string json, out StockCountCreateCommandV1? command)
    {
        try
        {
            command = JsonSerializer.Deserialize<StockCountCreateCommandV1>(json, Json);
            return command is not null;
        }
        catch (JsonException)
        {
            command = null;
            return false;
        }
    }

    /// <summary>
    /// Validates the whole count atomically: one bad line rejects the entire command.
    /// </summary>
    public static Result Validate(StockCountCreateCommandV1 command)
    {
        if (command is null)
            return Result.Fail("stock-count: the command is empty.");
        if (command.CountSyncId == Guid.Empty ||
            command.CloudFirmId == Guid.Empty ||
            command.DeviceId == Guid.Empty ||
            command.CountDate == default)
        {
            return Result.Fail("stock-count: an identity or date is missing.");
        }
        if (string.IsNullOrWhiteSpace(command.Reason) ||
            command.Reason.Length > 200)
        {
            return Result.Fail("stock-count: the reason is missing or too long.");
        }
        var lines = command.Lines;
        // A count must carry between 1 and 500 lines inclusive.
        if (lines is null || lines.Count <= 0 ||
            lines.Count > 500)
        {
            return Result.Fail("stock-count: the lines are missing or too many.");
        }
        // Null lines are rejected before the distinctness checks below, because those checks
        // dereference every line.
        if (lines.Any(x => x is null ||
                x.MovementSyncId == Guid.Empty ||
                x.ItemSyncId == Guid.Empty))
        {
            return Result.Fail(
                "stock-count: every line needs its movement and item identities.");
        }
        if (lines.Select(x => x.MovementSyncId).Distinct().Count() != lines.Count)
            return Result.Fail("stock-count: every line needs a unique movement identity.");
        // The key joins the item id and the batch id in "N" format, with the literal "null" when
        // there is no batch. So two batchless lines for the same item collide, while the same item
        // in two different batches does not.
        if (lines.Select(x => $"{x.ItemSyncId:N}:{(x.BatchSyncId?.ToString("N") ?? "null")}")
                .Distinct()
                .Count() != lines.Count)
        {
            return Result.Fail("stock-count: an item/batch appears more than once.");
        }
        foreach (var line in lines)
        {
            // A missing batch is allowed, but a present batch id of Guid.Empty is not.
            if (line.BatchSyncId == Guid.Empty)
                return Result.Fail("stock-count: batch identity cannot be empty.");
            // A counted quantity may be zero, but the delta on the same line must not be zero.
            if (line.CountedQuantity.Value < 0 ||
                NumericRules.HasMoreThan(line.CountedQuantity.Value, 3))
            {
                return Result.Fail("stock-count: the counted quantity is invalid.");
            }
            if (line.QuantityDelta.Value == 0 ||
                NumericRules.HasMoreThan(line.QuantityDelta.Value, 3))
            {
                return Result.Fail("stock-count: the quantity delta is invalid.");
            }
            if (line.Rate.Value < 0 ||
                NumericRules.HasMoreThan(line.Rate.Value, 4))
            {
                return Result.Fail("stock-count: the rate is invalid.");
            }
        }
        return Result.Ok();
    }
}
