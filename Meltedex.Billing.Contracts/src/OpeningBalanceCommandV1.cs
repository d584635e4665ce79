/*
 * Carries a change to one ledger's opening balance as JSON, with the previous amount and type sent
 * alongside the new ones.
 */
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

public sealed record OpeningBalanceCommandV1(
    [property: JsonPropertyName("changeSyncId")] Guid ChangeSyncId,
    [property: JsonPropertyName("cloudFirmId")] Guid CloudFirmId,
    [property: JsonPropertyName("deviceId")] Guid DeviceId,
    [property: JsonPropertyName("ledgerSyncId")] Guid LedgerSyncId,
    [property: JsonPropertyName("previousAmount")] DecimalText PreviousAmount,
    [property: JsonPropertyName("previousType")] int PreviousType,
    [property: JsonPropertyName("amount")] DecimalText Amount,
    [property: JsonPropertyName("type")] int Type);
