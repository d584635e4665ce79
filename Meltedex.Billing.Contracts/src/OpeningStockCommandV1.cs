/*
 * Carries one item's opening stock as of a date, with its lines, as JSON. The attributes fix each
 * wire name, so renaming a C# member leaves the format unchanged.
 */
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

public sealed record OpeningStockCommandV1(
    [property: JsonPropertyName("openingSyncId")] Guid OpeningSyncId,
    [property: JsonPropertyName("cloudFirmId")] Guid CloudFirmId,
    [property: JsonPropertyName("deviceId")] Guid DeviceId,
    [property: JsonPropertyName("asOfDate")] DateOnly AsOfDate,
    [property: JsonPropertyName("itemSyncId")] Guid ItemSyncId,
    [property: JsonPropertyName("lines")] IReadOnlyList<OpeningStockLineV1> Lines);
