/*
 * Describes a mobile sale line; of its optional fields only a null TaxOverride is left out when
 * serialized, while null Rate and DiscountPercent are still written.
 */
using System;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

public sealed record MobileSaleLineRequest(
    Guid ItemSyncId,
    DecimalText Quantity,
    DecimalText? Rate = null,
    DecimalText? DiscountPercent = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    MobileSaleTaxOverride? TaxOverride = null);

public sealed record MobileSaleTaxOverride(
    DecimalText CgstRate,
    DecimalText SgstRate,
    DecimalText IgstRate,
    DecimalText CessRate);
