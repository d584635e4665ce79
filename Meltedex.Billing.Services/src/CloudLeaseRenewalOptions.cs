/*
 * Holds renewal timing: renew when the lease ends within six days, and retry an hour after a
 * failure.
 */
using System;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services
{
    public sealed record CloudLeaseRenewalOptions
    {
        public TimeSpan RenewWhenLeaseEndsWithin { get; init; } = TimeSpan.FromDays(6);
        public TimeSpan RetryAfterFailure { get; init; } = TimeSpan.FromHours(1);
    }
}
