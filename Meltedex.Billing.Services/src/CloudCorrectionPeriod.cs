/*
 * Compares calendar year and month only, ignoring day, time and kind, so 31 Jan and 1 Feb differ.
 */
using System;

namespace Meltedex.Billing.Services;

/// <summary>Reserved-number reuse is legal only inside the same year and month.</summary>
public static class CloudCorrectionPeriod
{
    public static bool SamePeriod(DateTime original, DateTime replacement)
        => original.Year == replacement.Year && original.Month == replacement.Month;
}
