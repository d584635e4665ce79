using System;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Delta-feed batch frame of an item. It carries its own <c>sync_id</c> and revisions, distinct
/// from the parent item's, together with the parent item's <c>sync_id</c>.
/// </summary>
public sealed record ItemBatchDeltaV1(
    Guid SyncId,
    long ExpectedRevision,
    long Revision,
    Guid ItemSyncId,
    string BatchNumber,
    DateOnly? ExpiryDate,
    DecimalText Mrp);
