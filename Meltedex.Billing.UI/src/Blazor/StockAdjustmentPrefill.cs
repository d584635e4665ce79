using Meltedex.Billing.Core;

namespace Meltedex.Billing.UI.Blazor;

/// <summary>Where an adjustment was asked for, handed to the screen when it opens.</summary>
public sealed record StockAdjustmentPrefill(int ItemId, int? BatchId, StockAdjustmentReason Reason, bool ClearStock = false);
