/*
 * Checks journal voucher commands and their cancellations against fixed limits, and turns them
 * into the JSON that is queued and sent to the cloud. Serialize and TryDeserialize share one
 * options object, so stored text reads back with the same naming rules it was written with. The
 * command's Validate measures its upload size with Serialize itself. Each Validate stops at the
 * first broken rule and returns a failed Result whose message starts with the journal-voucher
 * prefix.
 */
using System.Text;
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>Serializes a journal voucher command and enforces its contract before it is queued.</summary>
public static class CloudJournalVoucherCommand
{
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The exact JSON used for queueing and cloud processing.</summary>
    public static string Serialize(JournalVoucherCommandV1 command) => JsonSerializer.Serialize(command, Json);

    /// <summary>Reads a stored journal voucher command.</summary>
    public static bool TryDeserialize(string json, out JournalVoucherCommandV1 command)
    {
        try
        {
            command = JsonSerializer.Deserialize<JournalVoucherCommandV1>(json, Json)!;
            // The literal JSON null deserializes to null rather than throwing, and this check
            // turns it into a false result.
            return command is not null;
        }
        catch (JsonException)
        {
            command = null!;
            return false;
        }
    }

    /// <summary>Rejects an unbalanced or oversized journal voucher command before queueing or cloud submission.</summary>
    public static Result Validate(JournalVoucherCommandV1? command)
    {
        if (command is null)
        {
            return Result.Fail("journal-voucher: the command is empty.");
        }

        if (command.VoucherSyncId == Guid.Empty || command.CloudFirmId == Guid.Empty
            || command.DeviceId == Guid.Empty || command.SeriesAssignmentId == Guid.Empty
            || command.FinancialYearSyncId == Guid.Empty || command.VoucherDate == default)
        {
            return Result.Fail("journal-voucher: an identity or date is missing.");
        }
        if (string.IsNullOrWhiteSpace(command.VoucherNumber) || command.VoucherNumber.Length > 16)
        {
            return Result.Fail("journal-voucher: the number is missing or too long.");
        }
        // A null narration passes, because the lifted comparison with 500 is false.
        if (command.Narration?.Length > 500)
        {
            return Result.Fail("journal-voucher: the narration is too long.");
        }
        if (command.Lines is null || command.Lines.Count < 2
            || command.Lines.Count > 200)
        {
            return Result.Fail("journal-voucher: the line count is invalid.");
        }

        foreach (var line in command.Lines)
        {
            // The last comparison needs exactly one positive side: a debit of 100 with credit 0
            // passes, while 0 and 0, or 50 and 50, fail.
            if (line.LedgerSyncId == Guid.Empty || line.DebitAmount.Value < 0m || line.CreditAmount.Value < 0m
                || NumericRules.HasMoreThan(line.DebitAmount.Value, 2)
                || NumericRules.HasMoreThan(line.CreditAmount.Value, 2)
                || (line.DebitAmount.Value > 0m) == (line.CreditAmount.Value > 0m)
                || line.Narration?.Length > 500)
            {
                return Result.Fail("journal-voucher: a line is invalid.");
            }
        }

        // For lines debiting 100 and crediting 60 and 40, both rounded sums are 100 and the entry
        // balances.
        var debit = Rounding.Money(command.Lines.Sum(x => x.DebitAmount.Value));
        var credit = Rounding.Money(command.Lines.Sum(x => x.CreditAmount.Value));
        if (debit <= 0m || debit != credit)
        {
            return Result.Fail("journal-voucher: the entry is not balanced.");
        }
        // Size is checked last, on the UTF-8 bytes of the same JSON that is uploaded, against a
        // limit of 262144 bytes.
        if (Encoding.UTF8.GetByteCount(Serialize(command)) > 262144)
        {
            return Result.Fail("journal-voucher: the command exceeds the upload limit.");
        }
        return Result.Ok();
    }

    /// <summary>Validates a journal voucher cancellation command.</summary>
    public static Result Validate(JournalVoucherCancelV1? command)
    {
        if (command is null || command.VoucherSyncId == Guid.Empty || command.CloudFirmId == Guid.Empty
            || command.DeviceId == Guid.Empty || command.CancelledOn == default
            || command.Reason?.Length > 200)
        {
            return Result.Fail("journal-voucher: the cancellation is malformed.");
        }

        return Result.Ok();
    }
}
