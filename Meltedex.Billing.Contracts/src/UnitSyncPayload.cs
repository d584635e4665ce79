using System;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// A unit-of-measure row definition as the desktop sends it, identified by its <c>sync_id</c>.
/// </summary>
public sealed record UnitSyncPayload(Guid SyncId, string Name, string Symbol);
