/*
 * Turns settlement voucher commands into JSON and back using the web defaults (camelCase names,
 * case-insensitive reading), so text written by Serialize reads back with the same options.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public static class CloudSettlementVoucherCommand
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Serialize(SettlementVoucherCommandV1 command) => JsonSerializer.Serialize(command, Json);

    public static bool TryDeserialize(string json, out SettlementVoucherCommandV1 command)
    {
        try
        {
            command = JsonSerializer.Deserialize<SettlementVoucherCommandV1>(json, Json)!;
            // A JSON literal null deserializes to null, so this returns false instead of a null
            // command, and malformed JSON is caught below.
            return command is not null;
        }
        catch (JsonException)
        {
            command = null!;
            return false;
        }
    }

    /// <summary>
    /// Checks a receipt or payment voucher command against the type it is posted as; the first rule
    /// that fails gives the message. Every voucher pays through at least one cash or bank part, and
    /// the bills it settles may take no more than its amount.
    /// </summary>
    public static Result Validate(SettlementVoucherCommandV1? command, VoucherType type)
    {
        if (command is null)
            return Result.Fail("settlement-voucher: the command is empty.");
        if (type is not (VoucherType.Receipt or VoucherType.Payment) || command.VoucherType != (int)type)
            return Result.Fail("settlement-voucher: the voucher type is invalid.");
        if (command.VoucherSyncId == Guid.Empty || command.CloudFirmId == Guid.Empty
            || command.DeviceId == Guid.Empty || command.SeriesAssignmentId == Guid.Empty
            || command.FinancialYearSyncId == Guid.Empty || command.AgainstLedgerSyncId == Guid.Empty
            || command.PartySyncId == Guid.Empty || command.VoucherDate == default)
            return Result.Fail("settlement-voucher: an identity or date is missing.");
        if (string.IsNullOrWhiteSpace(command.VoucherNumber) || command.VoucherNumber.Length > 16)
            return Result.Fail("settlement-voucher: the number is missing or too long.");
        // A null reference or narration passes, because the lifted comparison is false.
        if (command.RefNumber?.Length > 100 || command.Narration?.Length > 500)
            return Result.Fail("settlement-voucher: the reference or narration is too long.");
        if (command.Amount.Value <= 0m || NumericRules.HasMoreThan(command.Amount.Value, 2)
            || !Enum.IsDefined((PaymentMode)command.PaymentMode))
            return Result.Fail("settlement-voucher: the amount or payment mode is invalid.");
        if (command.PaymentParts is not { Count: > 0 and <= 200 }
            || command.PaymentParts.Any(x => x is null || x.LedgerSyncId == Guid.Empty
                || x.Amount.Value <= 0m || NumericRules.HasMoreThan(x.Amount.Value, 2)
                || !Enum.IsDefined((PaymentMode)x.PaymentMode)))
            return Result.Fail("settlement-voucher: a payment part is invalid.");
        if (command.Allocations is null || command.Allocations.Count > 200
            || command.Allocations.Any(x => x is null || x.InvoiceSyncId == Guid.Empty
                || x.Amount.Value <= 0m || NumericRules.HasMoreThan(x.Amount.Value, 2))
            || command.Allocations.Sum(x => x.Amount.Value) > command.Amount.Value)
            return Result.Fail("settlement-voucher: a bill allocation is invalid.");
        return Result.Ok();
    }
}
