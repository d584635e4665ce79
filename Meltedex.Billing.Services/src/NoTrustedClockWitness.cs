/*
 * Implements the clock witness by ignoring every observed server time.
 */
using System;

namespace Meltedex.Billing.Services;

/// <summary>The safe default.</summary>
public sealed class NoTrustedClockWitness : ITrustedClockWitness
{
    public void ServerTimeObserved(DateTime serverUtc)
    {
    }
}
