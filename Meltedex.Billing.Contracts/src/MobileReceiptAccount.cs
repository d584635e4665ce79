using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// An account a client may pay into, as listed in the mobile catalogue. It carries a suggestion of which
/// payment mode to open with and, optionally, a mode that is required.
/// </summary>
/// <param name="LedgerSyncId">The account's stable <c>dataSyncId</c>.</param>
/// <param name="Name">The account name as the merchandiser sees it.</param>
/// <param name="SuggestedPaymentMode">The suggested payment mode.</param>
/// <param name="RequiredPaymentMode">The payment mode that must be used, if any.</param>
public sealed record MobileReceiptAccount(
    [property: JsonPropertyName("ledgerSyncId")] Guid LedgerSyncId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("suggestedPaymentMode")] int SuggestedPaymentMode,
    [property: JsonPropertyName("requiredPaymentMode")] int? RequiredPaymentMode = null
);
