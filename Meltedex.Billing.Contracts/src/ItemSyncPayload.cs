using System;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// The Item record pushed to a customer's Desktop (ERP).
///
/// All decimals are sent as text via <see cref="DecimalText"/>.
/// </summary>
public sealed record ItemSyncPayload(
    Guid SyncId,
    string ItemCode,
    string ItemName,
    Guid PrimaryUnitSyncId,
    DecimalText CgstRate,
    DecimalText SgstRate,
    DecimalText IgstRate,
    DecimalText CessRate,
    string HsnCode,
    bool IsService,
    string PackName,
    DecimalText UnitsPerPack,
    DecimalText PurchaseRate,
    DecimalText SaleRate,
    int SalePriceTaxMode,
    DecimalText Mrp,
    DecimalText WholesaleRate,
    DecimalText ReorderLevel,
    bool TrackBatches,
    bool IsActive,
    ItemDetailsV1? Details = null,
    ItemVariantV1? Variant = null
);
