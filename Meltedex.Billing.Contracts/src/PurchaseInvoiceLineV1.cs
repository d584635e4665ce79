using System.Text.Json.Serialization;
using Meltedex.Billing.Contracts.Json;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// One purchase invoice line. Decimal fields are carried as
/// <see cref="DecimalText"/> so they round-trip exactly.
/// </summary>
public sealed record PurchaseInvoiceLineV1(
    int LineNumber,
    Guid ItemSyncId,
    Guid UnitSyncId,
    Guid? BatchSyncId,
    string BatchNumber,
    DateOnly? BatchExpiry,
    DecimalText BatchMrp,
    string HsnCode,
    DecimalText Quantity,
    DecimalText Rate,
    DecimalText DiscountPercent,
    DecimalText DiscountAmount,
    DecimalText DisplayQuantity,
    string DisplayUnit,
    DecimalText DisplayRate,
    DecimalText DisplayMrp,
    // Display-unit → base-unit factor ('1' when the display unit is the
    // base unit).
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
    DecimalText LineTotal);

/// <summary>
/// A purchase invoice's payment line. The ledger sync id is left out
/// of the JSON when it is null.
/// </summary>
public sealed record PurchaseInvoicePaymentV1(
    int PaymentMode,
    DecimalText Amount,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? LedgerSyncId = null);
