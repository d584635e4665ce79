using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Extended catalog fields of an item: barcode, shelf slot, search alias, dosage form,
/// sale-price method, MRP discount and wholesale-pricing tiers. Discount percentages are carried
/// as <see cref="DecimalText"/>, so a .NET <c>decimal</c> never round-trips through JSON numbers.
/// </summary>
public sealed record ItemDetailsV1(
    string Barcode,
    string RackLocation,
    string SearchAlias,
    string DosageForm,
    int SalePriceMethod,
    DecimalText MrpDiscountPercent,
    IReadOnlyList<WholesaleTierV1> WholesaleTiers,
    Guid? CategorySyncId = null);

/// <summary>One line of an item's wholesale-pricing tier schedule.</summary>
public sealed record WholesaleTierV1(DecimalText MinQuantity, int Mode, DecimalText Value);
