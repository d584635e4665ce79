using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>Whence a <see cref="CatalogSnapshot"/> came.</summary>
public enum CatalogSource
{
    /// <summary>Fetched from the server.</summary>
    Server,
    /// <summary>Loaded from the local cache.</summary>
    Cache,
    /// <summary>The catalogue shipped inside the program, used when neither of the others is at hand.</summary>
    ShippingFallback
}

/// <summary>A catalog together with where it came from and when it was retrieved.</summary>
public sealed record CatalogSnapshot(
    SubscriptionPlanCatalogResponse Catalog,
    CatalogSource Source,
    DateTimeOffset LoadedAtUtc);
