namespace Meltedex.Billing.Services;

/// <summary>
/// One batch on a bill whose expiry date has already passed.
/// </summary>
public sealed record ExpiredBatchOnBill(int BatchId, string ItemName, string BatchNumber, DateTime? Expiry, decimal Quantity);
