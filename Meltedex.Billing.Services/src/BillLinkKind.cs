/*
 * How a bill on a ledger statement stands to the bills around it: not linked, cancelled, replaced
 * by a corrected bill, or itself the correction that replaces another.
 */
namespace Meltedex.Billing.Services;

public enum BillLinkKind
{
    None,
    Cancelled,
    ReplacedBy,
    Replaces
}
