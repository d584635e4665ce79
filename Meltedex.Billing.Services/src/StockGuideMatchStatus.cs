/*
 * How far the stock guide got with a spoken or typed stock question: not a stock question, not
 * allowed for this user, no such item or batch, a choice to confirm, or one item and batch ready
 * to update.
 */
namespace Meltedex.Billing.Services;

public enum StockGuideMatchStatus
{
    NotApplicable,
    PermissionDenied,
    ItemNotFound,
    ConfirmItem,
    BatchNotFound,
    ConfirmBatch,
    Ready
}
