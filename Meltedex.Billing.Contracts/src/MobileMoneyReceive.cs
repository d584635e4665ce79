using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>One account / payment-mode line on a mobile income voucher.</summary>
public sealed record MobileMoneyHistoryPart(
    [property: JsonPropertyName("mode")] int Mode,
    [property: JsonPropertyName("accountName")] string AccountName,
    [property: JsonPropertyName("amount")] DecimalText Amount);

/// <summary>One row of the owner's own income history, with its lines and the bill numbers it settled.</summary>
public sealed record MobileMoneyHistoryRow(
    [property: JsonPropertyName("date")] DateTime Date,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("ownerSyncId")] Guid? OwnerSyncId,
    [property: JsonPropertyName("amount")] DecimalText Amount,
    [property: JsonPropertyName("accountAndMode")] string AccountAndMode,
    [property: JsonPropertyName("reference")] string Reference,
    [property: JsonPropertyName("note")] string Note,
    [property: JsonPropertyName("billNumbers")] string BillNumbers,
    [property: JsonPropertyName("hasProof")] bool HasProof,
    [property: JsonPropertyName("outgoing")] bool Outgoing,
    [property: JsonPropertyName("parts")] IReadOnlyList<MobileMoneyHistoryPart> Parts);

/// <summary>A page of <see cref="MobileMoneyHistoryRow"/>s.</summary>
public sealed record MobileMoneyHistoryResponse(
    [property: JsonPropertyName("items")] IReadOnlyList<MobileMoneyHistoryRow> Items,
    [property: JsonPropertyName("hasMore")] bool HasMore);
