/*
 * Caps the source rows, groups and page size an Ask run materializes; Default uses 250,000, 20,000
 * and 200.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.Ask;

/// <summary>Materialized dataset bounds.</summary>
public sealed record AskExecutorLimits(int MaxSourceRows = 250_000, int MaxGroups = 20_000, int MaxPageSize = 200)
{
    public static readonly AskExecutorLimits Default = new();
}
