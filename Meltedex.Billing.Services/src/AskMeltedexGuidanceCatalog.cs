/*
 * Maps plain-language phrases to desktop navigation keys and, for some entries, to a guided tour
 * id. D builds each definition from a single pipe-separated phrase string, and the whole list is
 * created once and exposed read-only. Normalize lowercases text, turns ampersands and every run of
 * non-alphanumeric characters into one space, and trims, so stored phrases and user input share
 * one shape. Tokens then splits such normalized text into words. A match record bundles a
 * definition with a phrase and a score.
 */
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Services;

/// <summary>
/// Phrases holds the trimmed, non-empty pieces produced by D, and a null TourId is how an entry
/// with no guided tour is expressed.
/// </summary>
public sealed record AskMeltedexGuidanceDefinition(string Id, string NavKey, IReadOnlyList<string> Phrases, string TourId = null);
/// <summary>
/// Nothing in this catalog builds this record or bounds Score; it only pairs a definition with a
/// phrase string and an integer.
/// </summary>
public sealed record AskMeltedexGuidanceMatch(AskMeltedexGuidanceDefinition Definition, string MatchedPhrase, int Score);

/// <summary>Navigation intents mapped only to existing desktop keys and existing tours.</summary>
public static class AskMeltedexGuidanceCatalog
{
    /// <summary>
    /// Splitting on '|' with trimming and empty removal turns "make bill| create bill||" into
    /// ["make bill", "create bill"]. Phrases are kept as written, not passed through Normalize. A
    /// null phrases string throws on Split.
    /// </summary>
    private static AskMeltedexGuidanceDefinition D(string id, string navKey, string phrases, string tourId = null) =>
        new(id, navKey, phrases.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries), tourId);

    /// <summary>
    /// Built once at type initialization and shared by every caller. Every Id is distinct, but
    /// NavKey is not: party-account and ledgers both open "accounts". Only quick-sale
    /// ("make-bill"), stock-count and stock-adjustment (both "change-stock") and money-in
    /// ("record-payment") name a tour. Every phrase is already lowercase letters, digits and single
    /// spaces, the same shape Normalize produces, so a normalized question can be compared to them
    /// directly.
    /// </summary>
    public static IReadOnlyList<AskMeltedexGuidanceDefinition> Definitions { get; } =
    [
        // Invoicing and quotations
        D("dashboard", "home", "dashboard|home screen|open home|business overview"),
        D("quick-sale", "counter", "make bill|create bill|new bill|make sale|quick sale|sell item|counter billing|pos billing|bill banana|sale karna", "make-bill"),
        D("detailed-sale", "newsale", "detailed sale|detailed invoice|full invoice|tax invoice entry|invoice with transport|invoice with e way bill"),
        D("sales-list", "sales", "sales list|view sales|old sales|previous bills|sales history|find sale bill|open sales register"),
        D("sales-return", "salesreturn", "create sales return|make sales return|customer return|return sold item|create credit note"),
        D("sales-return-list", "returnlist", "sales return list|view sales returns|credit note list|previous credit notes"),
        D("sales-order", "salesorder", "create sales order|make sales order|new quotation|create quotation|make estimate|new estimate"),
        D("pending-orders", "pendingorders", "pending sales orders|view sales orders|quotation list|view quotations|order and quotation list|delivery challan list|create delivery challan|make delivery challan"),

        // Purchase and payables
        D("purchase-entry", "purchases", "record purchase|purchase entry|add purchase|new purchase|supplier bill entry|enter supplier bill|kharid entry|purchase banana"),
        D("bulk-purchase", "bulkpurchase", "bulk purchase|bulk purchase entry|import purchase excel|paste purchase from excel|enter many purchase items"),
        D("purchase-order", "purchaseorderlist", "purchase order|create po|make po|raise purchase order|supplier order|pending purchase orders|receive po goods|purchase order history"),
        D("purchase-return", "purchasereturn", "create purchase return|make purchase return|return to supplier|supplier return|create debit note"),
        D("purchase-return-list", "purchasereturnlist", "purchase return list|view purchase returns|debit note list|previous debit notes"),
        D("outstanding", "outstanding", "outstanding report|customer and supplier dues|receivable payable report|baki report|udhari report"),
        D("order-list", "orderlist", "what to order|order list|purchase planning|reorder planning|maal mangana"),

        // Stock and production
        D("stock-summary", "stock", "stock summary|current stock|view stock|stock report|item stock balance|kitna stock hai"),
        D("stock-count", "stockcount", "opening stock|enter opening stock|physical stock count|stock counting|stock entry and count|reconcile physical stock", "change-stock"),
        D("expiry", "expiry", "expiry report|expiring stock|expired batches|batch expiry report|expiry dekhna"),
        D("item-master", "itemsmaster", "add item|create item|new item|item master|add product|create product|add stock|naya item|maal add"),
        D("bulk-items", "bulkitems", "bulk item entry|add many items|import items excel|paste items from excel|bulk product entry"),
        D("item-lists", "entrylists", "item entry lists|item categories|unit list|pack list|rack list|manage item units|manage item categories"),
        D("stock-ledger", "stockledger", "stock ledger|stock movement|item movement history|stock transaction history"),
        D("stock-adjustment", "stockadjust", "stock adjustment|correct stock|change stock quantity|damage stock|lost stock|stock correction|edit stock|modify stock|increase stock|decrease stock|reduce stock|adjust quantity|stock badhao|stock ghatao|stock milao", "change-stock"),
        D("production", "production", "production entry|manufacturing entry|make finished goods|consume raw material"),

        // Parties and accounting
        D("party-master", "parties", "add customer|create customer|new customer|add supplier|create supplier|new supplier|add party|create party|party master|customer master|supplier master"),
        D("bulk-parties", "bulkparties", "bulk party entry|import parties excel|add many customers|add many suppliers|bulk customer entry|bulk supplier entry"),
        D("party-account", "accounts", "party account statement|customer ledger statement|supplier ledger statement|party khata|customer khata|supplier khata"),
        D("money-in", "moneyin", "receive payment|record receipt|customer payment received|collect customer payment|money in entry|vasuli entry|vasooli entry|wasuli entry|wasooli entry", "record-payment"),
        D("money-out", "moneyout", "pay supplier|supplier payment|record payment out|money out entry|supplier ko payment"),
        D("vouchers", "vouchers", "voucher list|view vouchers|payment history|receipt history|money transaction list"),
        D("expenses", "expenses", "record expense|add expense|new expense|expense entry|shop expense|kharcha entry"),
        D("cash-book", "cashbook", "cash book|cash transactions|cash balance report|cash in and out"),
        D("journal", "journal", "journal voucher|journal entry|accounting adjustment entry|manual accounting entry"),
        D("ledgers", "accounts", "ledger master|account master|create ledger|add ledger|chart of accounts"),
        D("trial-balance", "trialbalance", "trial balance|view trial balance|talpat report"),
        D("balance-sheet", "balancesheet", "balance sheet|view balance sheet|assets and liabilities"),
        D("profit-loss", "pnl", "profit and loss|profit loss report|p and l|pnl report|monthly profit|net profit report"),

        // GST and returns
        D("gst-summary", "gstsummary", "gst summary screen|gst tax report|output input tax summary|gst payable report"),
        D("file-gst", "filegst", "file gst|gst filing|gst return filing|prepare gst return"),
        D("gstr2b", "gstr2b", "gstr 2b|gstr2b reconciliation|reconcile purchase itc|import 2b json|2b matching"),
        D("itc-reversal", "itcreversal", "itc reversal|reverse input tax credit|input tax credit reversal"),

        // Administration
        D("company", "company", "company setup|business details|gst settings|change company details|firm setup"),
        D("preferences", "preferences", "application preferences|app preferences|essentials mode|all features mode|change sidebar view"),
        D("users", "users", "add user|create user|staff login|manage users|user master"),
        D("permissions", "permissions", "user permissions|role permissions|access control|staff access|change permissions"),
        D("audit", "audit", "audit log|change history|user activity|who changed|activity log"),
        D("messages", "transactionmessages", "transaction messages|whatsapp settings|send bill whatsapp|message history|whatsapp outbox|connect whatsapp qr"),
        D("tools", "tools", "backup data|restore backup|google drive backup|database backup|tools screen")
    ];

    /// <summary>
    /// ToLowerInvariant runs first, so the [^a-z0-9] class keeps only ASCII letters and digits, and
    /// non-ASCII letters also become separators. A '&amp;' becomes a space and merges with its
    /// neighbours, so "P&amp;L Report!" gives "p l report", which differs from the stored phrase "p
    /// and l". A null value throws, and an all-punctuation value returns an empty string.
    /// </summary>
    internal static string Normalize(string value) =>
        Regex.Replace(value.ToLowerInvariant().Replace('&', ' '), "[^a-z0-9]+", " ", RegexOptions.CultureInvariant).Trim();

    /// <summary>
    /// The definition whose phrase best fits the question, or null when none does. A phrase found
    /// word for word in the normalized question scores above one whose words merely all appear in
    /// it, and among equals the longer phrase wins; the first definition keeps a full tie.
    /// </summary>
    public static AskMeltedexGuidanceMatch Match(string question)
    {
        var text = Normalize(question ?? "");
        if (text.Length == 0) return null;
        var words = Tokens(text).ToHashSet(StringComparer.Ordinal);
        AskMeltedexGuidanceMatch best = null;
        foreach (var definition in Definitions)
        {
            foreach (var phrase in definition.Phrases)
            {
                var tokens = Tokens(phrase);
                var score = (" " + text + " ").Contains(" " + phrase + " ", StringComparison.Ordinal) ? 100 + tokens.Length
                    : tokens.Length > 0 && tokens.All(words.Contains) ? tokens.Length
                    : 0;
                if (score > 0 && (best is null || score > best.Score)) best = new(definition, phrase, score);
            }
        }
        return best;
    }

    /// <summary>
    /// Splits on single spaces and drops empties, so Normalize output such as "p l report" gives
    /// ["p", "l", "report"] and an empty string gives an empty array.
    /// </summary>
    private static string[] Tokens(string value) => value.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
}
