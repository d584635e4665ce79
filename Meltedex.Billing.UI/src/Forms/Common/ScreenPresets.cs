/*
 * Presets the sidebar hands to the screens it opens: which report a shared reports screen starts
 * on, which list of bills a bill list shows, and which kind of voucher a voucher screen or the
 * voucher register starts with. Any means no kind is picked in advance.
 */
namespace Meltedex.Billing.UI.Forms.Common;

public enum ReportKind
{
    StockValuation,
    StockLedger,
    ReorderList,
    OutstandingReceivables,
    ExpiryList,
}

public enum InvoiceMode
{
    Sales,
    SalesReturn,
    Purchase,
    PurchaseReturn,
}

public enum VoucherPreset
{
    Any,
    Receipt,
    Payment,
    Journal,
}
