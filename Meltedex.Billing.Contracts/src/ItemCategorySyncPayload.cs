using System;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Item Category pushed to the customer's desktop ERP.
/// </summary>
public sealed record ItemCategorySyncPayload(
    Guid SyncId,
    string Name
);
