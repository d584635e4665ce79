/*
 * Maps a dashboard card key to the check the current session must pass before that card opens.
 * Most keys, alone or in groups, name a permission area and an action (View, Create or Edit). GST
 * cards also test the current company's scheme, and the year-close card tests only the user's
 * role. Keys are matched exactly and case-sensitively, "party:" and "ledger:" prefixes cover cards
 * for single records, and any other key is refused.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Whether a dashboard card can be opened by the current session.
/// </summary>
public static class DashboardNavigation
{
    /// <summary>
    /// With no company loaded, the GST patterns fail because null matches neither Regular nor
    /// Unregistered; gstr2b admits only Regular. Year close needs a system role named exactly
    /// "Admin" and checks no permission. "accounts" opens with either AccountsReports or Ledgers
    /// view. A key such as "ledger:12" needs Ledgers Edit, which is stricter than the View the
    /// plain "ledgers" card asks for. The prefix arms run only after every exact key has failed,
    /// and an empty or unknown key falls through to false.
    /// </summary>
    public static bool CanOpen(string key, AppSession session) => key switch
    {
        "sales" => session.Can("SalesInvoice", PermissionAction.View),
        "purchases" => session.Can("PurchaseInvoice", PermissionAction.View),
        // GST screens are not offered for a composition company
        "gstsummary" => session.CurrentCompany?.GstScheme is (GstScheme.Regular or GstScheme.Unregistered)
                        && session.Can("AccountsReports", PermissionAction.View),
        // the GSTR-3B figures are row 3 of that summary and the file is its
        // export — a composition company gets neither; an unregistered one has
        // no return at all, so the screen tells it so
        "filegst" => session.CurrentCompany?.GstScheme is (GstScheme.Regular or GstScheme.Unregistered)
                     && session.Can("AccountsReports", PermissionAction.View),
        "gstr2b" => session.CurrentCompany?.GstScheme == GstScheme.Regular
                    && session.Can("AccountsReports", PermissionAction.View),
        "stock" or "orderlist" or "reports" or "expiry" or "outstanding" or "stockledger" => session.Can("Reports", PermissionAction.View),
        "daybook" or "itcreversal" or "pnl" or "partyaccount" or "trialbalance" or "balancesheet" or "cashbook"
            => session.Can("AccountsReports", PermissionAction.View),
        "support" => true,   // raising a request needs no permission
        "yearclose" => session.CurrentUser?.Role is { IsSystem: true, Name: "Admin" },
        "home" => session.Can("Reports", PermissionAction.View),
        "tools" or "license" or "studio" or "preferences" or "cloudaccount"
            or "transactionmessages" or "whatsapp" or "whatsappoutbox" => session.Can("CompanySetup", PermissionAction.View),
        "salesorder" or "counter" or "newsale" or "salesreturn" => session.Can("SalesInvoice", PermissionAction.Create),
        "returnlist" or "pendingorders" => session.Can("SalesInvoice", PermissionAction.View),
        "purchase" => session.Can("PurchaseInvoice", PermissionAction.Create),
        "bulkpurchase" or "purchaseorder" or "purchasereturn" => session.Can("PurchaseInvoice", PermissionAction.Create),
        "pendingpos" or "purchasereturnlist" or "purchaseorderlist" => session.Can("PurchaseInvoice", PermissionAction.View),
        "moneyin" or "journal" or "expenses" or "moneyout" => session.Can("Vouchers", PermissionAction.Create),
        "vouchers" => session.Can("Vouchers", PermissionAction.View),
        "itemsmaster" => session.Can("Items", PermissionAction.View),
        "bulkitems" => session.Can("Items", PermissionAction.Create),
        "entrylists" => session.Can("Items", PermissionAction.View),
        "stockcount" => session.Can("Items", PermissionAction.Edit),
        "production" or "stockadjust" => session.Can("Items", PermissionAction.Edit),
        "parties" => session.Can("Parties", PermissionAction.View),
        "bulkparties" => session.Can("Parties", PermissionAction.Create),
        "accounts" => session.Can("AccountsReports", PermissionAction.View) || session.Can("Ledgers", PermissionAction.View),
        "ledgers" => session.Can("Ledgers", PermissionAction.View),
        "company" => session.Can("CompanySetup", PermissionAction.View),
        "migration" => session.Can("CompanySetup", PermissionAction.Edit),
        "plans" => session.Can("CompanySetup", PermissionAction.View),
        "users" or "audit" or "permissions" => session.Can("Users", PermissionAction.View),
        _ when key.StartsWith("party:", StringComparison.Ordinal) => session.Can("Parties", PermissionAction.View),
        _ when key.StartsWith("ledger:", StringComparison.Ordinal) => session.Can("Ledgers", PermissionAction.Edit),
        _ => false
    };
}
