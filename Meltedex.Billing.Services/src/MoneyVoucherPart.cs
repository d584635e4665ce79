using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// One part of a multi-party Payment or Receipt: its payment mode, account
/// and amount.
/// </summary>
public sealed record MoneyVoucherPart(PaymentMode Mode, string AccountName, decimal Amount);
