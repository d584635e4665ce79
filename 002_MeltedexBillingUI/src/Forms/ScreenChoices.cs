/*
 * The variants of a screen the sidebar asks the main window for. ReportKind names the report a
 * report entry opens, InvoiceMode the list a bill-list entry opens and VoucherPreset the money
 * entry a voucher entry opens. Each Open* method of MainForm turns one of them into a form type.
 */
namespace Meltedex.Billing.UI.Forms;

/// <summary>The report a sidebar report entry opens; no kind opens the reports hub.</summary>
public enum ReportKind
{
    StockValuation,
    StockLedger,
    ReorderList,
    OutstandingReceivables,
    ExpiryList,
}

/// <summary>Which bill list a list entry opens.</summary>
public enum InvoiceMode
{
    Sales,
    SalesReturn,
    Purchase,
    PurchaseReturn,
}

/// <summary>Which money entry a voucher entry opens; Any is the register of every kind.</summary>
public enum VoucherPreset
{
    Any,
    Receipt,
    Payment,
    Journal,
}
