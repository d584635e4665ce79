/*
 * The serializer options a sync command travels with: Web defaults, so members are written in
 * camelCase and read without regard to case. Amounts, tokens and dates need nothing more here,
 * since DecimalText and ConcurrencyToken carry their converters on their own types.
 */
using System.Text.Json;

namespace Meltedex.Billing.Contracts.Json;

public static class SyncJson
{
    /// <summary>
    /// Shared by every caller, and System.Text.Json locks options after first use, so settings
    /// belong here.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
