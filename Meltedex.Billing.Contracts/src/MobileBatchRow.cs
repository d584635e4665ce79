/*
 * Carries one stock batch of an item for mobile sync, with its number, optional expiry, MRP,
 * quantity and sequence.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

public sealed record MobileBatchRow(
    Guid SyncId,
    Guid ItemSyncId,
    string BatchNumber,
    DateOnly? ExpiryDate,
    DecimalText Mrp,
    DecimalText Quantity,
    long Sequence);
