/*
 * The kinds of document a search hit, an Ask answer or a report row can point at. The screen that
 * opens a document picks its list by the kind; DocumentLocator searches the sales bills, purchase
 * bills and purchase orders.
 */
namespace Meltedex.Billing.Services;

public enum DocumentKind
{
    SalesInvoice,
    PurchaseInvoice,
    PurchaseOrder,
    SalesReturn,
    PurchaseReturn,
    Receipt,
    Payment,
    Journal,
    Expense
}
