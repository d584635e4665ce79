namespace Meltedex.Billing.Contracts;

using System.Text.Json.Serialization;

/// <summary>売上返品の明細。</summary>
public sealed record SalesReturnLineV1(
         int LineNumber,
         Guid ItemSyncId,
         Guid UnitSyncId,
         Guid? BatchSyncId,
         int OriginalInvoiceLineNumber,
         string BatchNumber,
         DateOnly? BatchExpiry,
         string? HsnCode,
         DecimalText Quantity,
         DecimalText Rate,
         int SalePriceTaxMode,
         DecimalText AllocatedBillDiscount,
         DecimalText DisplayQuantity,
         string DisplayUnit,
         DecimalText DisplayRate,
         DecimalText DisplayMrp,
         DecimalText BaseUnitsPerDisplayUnit,
         DecimalText Taxable,
         DecimalText CgstRate,
         DecimalText SgstRate,
         DecimalText IgstRate,
         DecimalText CessRate,
         DecimalText CgstAmount,
         DecimalText SgstAmount,
         DecimalText IgstAmount,
         DecimalText CessAmount,
         DecimalText CompositionTurnover,
         DecimalText LineTotal);

/// <summary>返品元請求書への配賦額。</summary>
public sealed record SalesReturnAllocationV1(Guid InvoiceSyncId, DecimalText Amount);
