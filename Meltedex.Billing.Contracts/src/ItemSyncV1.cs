using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// A partial mutation of one item, sent by the client.
/// </summary>
/// <remarks>
/// Reference-typed fields carry the convention <c>null</c> = not touched,
/// value = "set to this". <see cref="Details"/>, <see cref="Variant"/> and
/// <see cref="VariantSource"/> default to <c>null</c>.
/// </remarks>
public sealed record ItemDeltaV1(
    /// <summary>
    /// The item's wire identity. This is the SyncId of the variant
    /// <i>target</i>; any <see cref="VariantSource"/> is a separate,
    /// independent identity.
    /// </summary>
    Guid SyncId,

    /// <summary>
    /// The revision the client's snapshot was based on (optimistic
    /// concurrency).
    /// </summary>
    long ExpectedRevision,

    /// <summary>
    /// The client's intended next revision after this delta applies to
    /// <see cref="ExpectedRevision"/>.
    /// </summary>
    long Revision,

    /// <summary>New code; <c>null</c> = not touched.</summary>
    string? ItemCode,

    /// <summary>New name; <c>null</c> = not touched.</summary>
    string? ItemName,

    /// <summary>
    /// The base measuring unit this item is sold in, by SyncId.
    /// </summary>
    Guid PrimaryUnitSyncId,

    /// <summary>CGST rate.</summary>
    DecimalText CgstRate,
    /// <summary>SGST rate.</summary>
    DecimalText SgstRate,
    /// <summary>IGST rate.</summary>
    DecimalText IgstRate,
    /// <summary>Cess rate.</summary>
    DecimalText CessRate,

    /// <summary>HSN code; <c>null</c> = not touched.</summary>
    string? HsnCode,

    /// <summary>New service flag.</summary>
    bool IsService,

    /// <summary>Pack name; <c>null</c> = not touched.</summary>
    string? PackName,

    /// <summary>Units per pack.</summary>
    DecimalText UnitsPerPack,

    /// <summary>Purchase rate.</summary>
    DecimalText PurchaseRate,

    /// <summary>Sale rate.</summary>
    DecimalText SaleRate,

    /// <summary>Tax-on-price mode of the sale price.</summary>
    int SalePriceTaxMode,

    /// <summary>MRP.</summary>
    DecimalText Mrp,

    /// <summary>Wholesale rate.</summary>
    DecimalText WholesaleRate,

    /// <summary>Reorder level.</summary>
    DecimalText ReorderLevel,

    /// <summary>New batch-tracking flag.</summary>
    bool TrackBatches,

    /// <summary>New active flag.</summary>
    bool IsActive,

    /// <summary>
    /// A full <see cref="ItemDetailsV1"/> graph snapshot; <c>null</c> = not touched.
    /// </summary>
    ItemDetailsV1? Details = null,

    /// <summary>
    /// This item's own variant configuration; <c>null</c> = not touched.
    /// </summary>
    ItemVariantV1? Variant = null,

    /// <summary>
    /// The sibling item whose variant configuration THIS item joins.
    /// Independent of <see cref="Variant"/>. <c>null</c> = an ordinary
    /// item, or a target carrying no sibling reference.
    /// </summary>
    VariantSourceV1? VariantSource = null);

/// <summary>
/// A variant sibling reference: the SyncId of an item that already carries
/// a variant configuration, with its expected revision.
/// </summary>
public sealed record VariantSourceV1(Guid SyncId, long ExpectedRevision, ItemVariantV1 Variant);

/// <summary>
/// An item's attribute assignments for grouping (variant configuration).
/// </summary>
public sealed record ItemVariantV1(Guid GroupId, IReadOnlyList<VariantAttributeV1> Attributes);

/// <summary>A single attribute (e.g. colour, size) and its value.</summary>
public sealed record VariantAttributeV1(string Name, string Value);
