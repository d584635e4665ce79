/*
 * Immutable record; two mismatches with equal fields compare equal.
 */
namespace Meltedex.Billing.Services;

using Meltedex.Billing.Core;

public sealed record PaymentModeMismatch(
    string Kind,
    string Number,
    DateTime Date,
    PaymentMode Mode,
    string? Account,
    bool Cancelled);
