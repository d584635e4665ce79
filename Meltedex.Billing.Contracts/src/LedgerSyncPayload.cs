/*
 * Immutable ledger record whose PartySyncId may be null, unlike PartySyncPayload's required
 * LedgerSyncId.
 */
using System;

namespace Meltedex.Billing.Contracts;

public sealed record LedgerSyncPayload(Guid SyncId, Guid? PartySyncId, string Name, string GroupName, bool IsPartyLedger, bool IsBankCash, bool IsSystem, bool IsActive);
