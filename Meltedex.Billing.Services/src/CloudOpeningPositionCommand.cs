/*
 * Turns opening stock, balance and document commands to and from JSON, and checks balance and
 * document commands before they are used. All Serialize overloads and TryDeserialize wrappers
 * share one options object with web defaults, so property names are camel-cased on write and
 * matched without regard to case on read. Each check returns a Result carrying the message of the
 * first rule that fails, and CloudOpeningDocumentReplay calls ValidateDocument before it reads any
 * table.
 */
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public static class CloudOpeningPositionCommand
{
    /// <summary>
    /// Built once and shared; System.Text.Json makes options read-only after first use, so they
    /// must not be changed later.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Serialize(OpeningStockCommandV1 command) =>
        JsonSerializer.Serialize(command, Json);

    public static string Serialize(OpeningBalanceCommandV1 command) =>
        JsonSerializer.Serialize(command, Json);

    public static string Serialize(OpeningDocumentCommandV1 command) =>
        JsonSerializer.Serialize(command, Json);

    public static bool TryDeserializeStock(
        string json,
        out OpeningStockCommandV1 command)
    {
        return TryDeserialize(json, out command);
    }

    public static bool TryDeserializeBalance(
        string json,
        out OpeningBalanceCommandV1 command)
    {
        return TryDeserialize(json, out command);
    }

    public static bool TryDeserializeDocument(
        string json,
        out OpeningDocumentCommandV1 command)
    {
        return TryDeserialize(json, out command);
    }

    public static Result ValidateDocument(OpeningDocumentCommandV1 command)
    {
        if (command is null)
        {
            return Result.Fail("opening-document: the command is empty.");
        }

        // Every identity must be a non-empty Guid, and a command missing any one of the five is
        // refused before its type, number or dates are examined.
        if (
            command.DocumentSyncId == Guid.Empty ||
            command.CloudFirmId == Guid.Empty ||
            command.DeviceId == Guid.Empty ||
            command.PartySyncId == Guid.Empty ||
            command.FinancialYearSyncId == Guid.Empty
        )
        {
            return Result.Fail("opening-document: an identity is missing.");
        }

        // Only types 1 and 2 pass; the replay treats 1 as a sales bill and anything else as a
        // purchase bill.
        if (
            command.DocumentType is not (1 or 2)
        )
        {
            return Result.Fail("opening-document: the document type is invalid.");
        }

        // The number must be non-blank, have no leading or trailing spaces, be at most 50
        // characters and hold no control characters, so " A1" or a 51-character number is refused.
        if (
            string.IsNullOrWhiteSpace(command.Number) ||
            command.Number != command.Number.Trim() ||
            command.Number.Length > 50 ||
            command.Number.Any(char.IsControl)
        )
        {
            return Result.Fail("opening-document: the number is invalid.");
        }

        // All three dates must be set, the bill must be dated on or before the migration start,
        // and the due date may fall up to 36500 days after the bill date; with day numbers 100 and
        // 130 the span is 30, which the replay stores as credit days.
        if (
            command.DocumentDate == default ||
            command.DueDate == default ||
            command.MigrationStartDate == default ||
            command.DocumentDate > command.MigrationStartDate ||
            command.DueDate < command.DocumentDate ||
            command.DueDate.DayNumber - command.DocumentDate.DayNumber > 36500
        )
        {
            return Result.Fail("opening-document: the dates are invalid.");
        }

        if (
            command.OutstandingAmount.Value <= 0m ||
            NumericRules.HasMoreThan(command.OutstandingAmount.Value, 2)
        )
        {
            return Result.Fail("opening-document: the unpaid amount is invalid.");
        }

        return Result.Ok();
    }

    public static Result ValidateStock(OpeningStockCommandV1 command)
    {
        if (command is null)
        {
            return Result.Fail("opening-stock: the command is empty.");
        }

        if (
            command.OpeningSyncId == Guid.Empty ||
            command.CloudFirmId == Guid.Empty ||
            command.DeviceId == Guid.Empty ||
            command.ItemSyncId == Guid.Empty ||
            command.AsOfDate == default
        )
        {
            return Result.Fail("opening-stock: an identity or date is missing.");
        }

        // At least one line, each with its own movement identity, so no movement is sent twice.
        if (
            command.Lines is not { Count: > 0 } ||
            command.Lines.Any(x => x is null || x.MovementSyncId == Guid.Empty || x.BatchSyncId == Guid.Empty) ||
            command.Lines.Select(x => x.MovementSyncId).Distinct().Count() != command.Lines.Count
        )
        {
            return Result.Fail("opening-stock: a line identity is missing or repeated.");
        }

        // Quantities and rates follow the stock adjustment's limits of 3 and 4 decimals; a value
        // or MRP is money with 2.
        if (
            command.Lines.Any(x =>
                x.Quantity.Value <= 0m || NumericRules.HasMoreThan(x.Quantity.Value, 3) ||
                x.Rate is { } rate && (rate.Value < 0m || NumericRules.HasMoreThan(rate.Value, 4)) ||
                x.Value is { } value && !ValidAmount(value.Value) ||
                x.BatchMrp is { } mrp && !ValidAmount(mrp.Value))
        )
        {
            return Result.Fail("opening-stock: a quantity or amount is invalid.");
        }

        return Result.Ok();
    }

    public static Result ValidateBalance(OpeningBalanceCommandV1 command)
    {
        if (command is null)
        {
            return Result.Fail("opening-balance: the command is empty.");
        }

        if (
            command.ChangeSyncId == Guid.Empty ||
            command.CloudFirmId == Guid.Empty ||
            command.DeviceId == Guid.Empty ||
            command.LedgerSyncId == Guid.Empty
        )
        {
            return Result.Fail("opening-balance: an identity is missing.");
        }

        // Both amounts must be zero or more and pass the NumericRules.HasMoreThan(amount, 2)
        // check; a negative previous amount fails as well as a negative new one.
        if (
            !ValidAmount(command.Amount.Value) ||
            !ValidAmount(command.PreviousAmount.Value)
        )
        {
            return Result.Fail("opening-balance: an amount is invalid.");
        }

        if (
            !Enum.IsDefined(typeof(BalanceType), command.Type) ||
            !Enum.IsDefined(typeof(BalanceType), command.PreviousType)
        )
        {
            return Result.Fail("opening-balance: a balance type is invalid.");
        }

        return Result.Ok();
    }

    /// <summary>
    /// Debit keeps the amount and any other type negates it, so 500 as Credit gives -500.
    /// </summary>
    public static decimal Signed(decimal amount, BalanceType type) =>
        type == BalanceType.Debit ? amount : -amount;

    private static bool ValidAmount(decimal amount) =>
        amount >= 0m && !NumericRules.HasMoreThan(amount, 2);

    /// <summary>
    /// Malformed JSON becomes false with a null command, and the JSON literal null also gives false
    /// because Deserialize returns null for it.
    /// </summary>
    private static bool TryDeserialize<T>(string json, out T command) where T : class
    {
        try
        {
            command = JsonSerializer.Deserialize<T>(json, Json)!;
            return command is not null;
        }
        catch (JsonException)
        {
            command = null!;
            return false;
        }
    }
}
