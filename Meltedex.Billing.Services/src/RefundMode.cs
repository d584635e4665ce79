/*
 * How a return is settled with the party: Refund credits (or, for a purchase return, debits) the
 * party's own account, Cash pays the money back at once. A cloud return command carries the value
 * as a number.
 */
namespace Meltedex.Billing.Core;

public enum RefundMode
{
    Refund,
    Cash
}
