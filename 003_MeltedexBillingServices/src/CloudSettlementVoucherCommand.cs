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
}
