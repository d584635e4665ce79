/*
 * Fixes the v1 mobile API surface as constants: each route joins Prefix to a literal segment, and
 * the query names and page bounds sit beside the routes. Templates with {syncId:guid} use ASP.NET
 * Core route syntax, whose guid constraint matches only GUID-shaped segments. So ItemDetailPath,
 * "/api/v1/items/{syncId:guid}", needs a real GUID in its last segment.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Public routes and bounded query names for the v1 mobile application. The
/// version is deliberately embedded in the path; we do not ship unversioned
/// aliases.
/// </summary>
public static class MobileApiWire
{
    public const string Version = "v1";
    /// <summary>
    /// Prefix writes the version out as a literal instead of building on Version, so the two are
    /// independent and changing the API version means editing both.
    /// </summary>
    public const string Prefix = "/api/v1";
    public const string MePath = Prefix + "/me";
    public const string FirmPath = Prefix + "/firm";
    public const string DashboardPath = Prefix + "/dashboard";
    public const string ItemsPath = Prefix + "/items";
    public const string ItemDetailPath = Prefix + "/items/{syncId:guid}";
    public const string StockPath = Prefix + "/stock";
    public const string UnitsPath = Prefix + "/units";
    public const string TaxSlabsPath = Prefix + "/tax-slabs";
    public const string PartiesPath = Prefix + "/parties";
    public const string PartyOutstandingPath = Prefix + "/parties/{syncId:guid}/outstanding";
    public const string ReceiptAccountsPath = Prefix + "/receipt-accounts";
    /// <summary>
    /// SalesPath is the same "/api/v1/sales" string as MobileSalesWire.PostPath, and PurchasesPath
    /// likewise equals MobilePurchaseWire.PostPath; the constants are declared separately, so
    /// renaming one route does not move the other.
    /// </summary>
    public const string SalesPath = Prefix + "/sales";
    public const string PurchasesPath = Prefix + "/purchases";
    public const string DocumentDetailPath = Prefix + "/documents/{type}/{syncId:guid}";
    public const string SalesInvoicePdfPath = Prefix + "/sales/{syncId:guid}/pdf";
    public const string DayCloseReportPath = Prefix + "/reports/day-close";
    public const string GstSummaryReportPath = Prefix + "/reports/gst-summary";
    public const string ProfitLossReportPath = Prefix + "/reports/profit-loss";
    public const string SalesReportPath = Prefix + "/reports/sales";
    public const string SalesReportExportPath = Prefix + "/reports/sales/export";
    public const string PurchaseReportPath = Prefix + "/reports/purchases";
    public const string PurchaseReportExportPath = Prefix + "/reports/purchases/export";
    public const string QuotationsPath = Prefix + "/quotations";
    public const string QuotationDetailPath = Prefix + "/quotations/{syncId:guid}";
    public const string QuotationPdfPath = Prefix + "/quotations/{syncId:guid}/pdf";
    public const string SalesOrdersPath = Prefix + "/orders/sales";
    public const string SalesOrderDetailPath = Prefix + "/orders/sales/{syncId:guid}";
    public const string SalesOrderPdfPath = Prefix + "/orders/sales/{syncId:guid}/pdf";
    public const string PurchaseOrdersPath = Prefix + "/orders/purchases";
    public const string PurchaseOrderDetailPath = Prefix + "/orders/purchases/{syncId:guid}";
    public const string PurchaseOrderPdfPath = Prefix + "/orders/purchases/{syncId:guid}/pdf";

    public const string CursorQuery = "cursor", LimitQuery = "limit", SearchQuery = "q";
    public const string FromQuery = "from", ToQuery = "to", PartyTypeQuery = "type";
    public const string StatusQuery = "status";
    public const string PartySyncIdQuery = "partySyncId";
    public const string SupplierSyncIdQuery = "supplierSyncId";
    public const string SinceQuery = "since";
    /// <summary>
    /// Page size 50 is the default and 200 the cap for the limit query; both are plain constants,
    /// so clamping happens wherever the code reads them.
    /// </summary>
    public const int DefaultPageSize = 50, MaximumPageSize = 200;
    public const int MaximumSearchLength = 64;
    /// <summary>
    /// Document-type tokens: PurchaseDocument is the singular "purchase" while the list route
    /// segment is the plural "/purchases", so the two spellings must not be interchanged.
    /// </summary>
    public const string SalesDocument = "sales", PurchaseDocument = "purchase";
}
