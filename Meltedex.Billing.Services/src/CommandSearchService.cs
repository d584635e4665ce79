/*
 * Turns palette text into rows the picker opens: first the screens the signed-in user may open,
 * then, for queries of two or more characters, stored serials, items, parties, and sales and
 * purchase bills. Each data group only appears when the session holds the matching view right.
 * Screens come from two static tables of search names, label, key and guarding right, and CanOpen
 * adds per-key company conditions and picks the Create, Edit or View action. FindScreen and
 * CanOpenScreen reuse CanOpen, so a direct key lookup obeys the same rules as searching. The
 * instance methods pass the injected session and services to the static BuildRows.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// The master bar gathers the screens the signed-in user may open, the matching stock and parties, and the
/// invoices that carry a typed number. The rows are pure view data <b>—</b> picking one does the opening.
/// </summary>
public sealed class CommandSearchService
{
    /// <summary>
    /// The palette's main screen list. Search names and labels mix Hindi and English; the advanced screens
    /// below are searched the same way.
    /// </summary>
    private static readonly (string Names, string Label, string Key, string? Right)[] Screens =
    [
        ("home dashboard today summary start होम", "⌂  Home · होम", "home", "Reports"),
        ("pos counter bill kaunter काउंटर", "🛒  POS · काउंटर", "counter", "SalesInvoice"),
        ("sale detailed new bill bikri बिक्री विस्तृत", "🧾  Sale · बिक्री", "newsale", "SalesInvoice"),
        ("sales list bills bikri sooche बिल", "📑  Sales List · बिक्री", "sales", "SalesInvoice"),
        ("purchase bill kharid new supplier bill entry खरीद बिल", "🛍  Purchase Bill · खरीद बिल", "purchase", "PurchaseInvoice"),
        ("purchase list purchases supplier bills kharid suchi खरीद सूची", "📄  Purchase List · खरीद सूची", "purchases", "PurchaseInvoice"),
        ("bulk purchase import supplier bill fast खरीद तेज़", "▦  Bulk Purchase Entry · तेज़ खरीद", "bulkpurchase", "PurchaseInvoice"),
        ("purchase order po raise supplier mangana pending receive goods awaited delivery list history received cancelled खरीद ऑर्डर बकाया ऑर्डर सूची", "📋  Purchase Orders · खरीद ऑर्डर", "purchaseorderlist", "PurchaseInvoice"),
        ("outstanding udhari baaki बकाया khata", "💰  Outstanding · बकाया", "outstanding", "Reports"),
        ("order list mangao purchase plan क्या मँगाएँ", "🛒  Order List · क्या मँगाएँ", "orderlist", "Reports"),
        ("stock माल स्टॉक", "📦  Stock · स्टॉक", "stock", "Reports"),
        ("stock entry count opening physical correction reconcile batch expiry shuruaati ginti मिलान गिनती शुरुआती स्टॉक बैच एक्सपायरी", "▦  Stock Entry & Count · स्टॉक एंट्री/गिनती", "stockcount", "Items"),
        ("expiry batch एक्सपायरी बैच", "⏳  Expiry Report · एक्सपायरी", "expiry", "Reports"),
        ("items medicines माल दवाई", "📦  Items · माल", "itemsmaster", "Items"),
        ("bulk items stock import spreadsheet excel ek sath एक साथ माल", "▦  Bulk Item Entry · एक साथ माल जोड़ें", "bulkitems", "Items"),
        ("item entry lists category unit pack rack settings allowed values", "≡  Item Entry Lists · माल की सूचियाँ", "entrylists", "Items"),
        ("parties customers grahak ग्राहक सप्लायर", "👥  Parties Master · ग्राहक/सप्लायर", "parties", "Parties"),
        ("bulk parties customers suppliers import excel एक साथ पार्टी", "▦  Bulk Party Entry · एक साथ पार्टियाँ", "bulkparties", "Parties"),
        ("profit loss pnl नफ़ा", "📈  Profit & Loss · नफ़ा-नुक़सान", "pnl", "AccountsReports"),
        ("gst file जीएसटी", "🧾  File GST · GST भरें", "filegst", "AccountsReports"),
        ("gstr 2b purchase itc reconcile portal json", "⇄  GSTR-2B Reconciliation", "gstr2b", "AccountsReports"),
        ("cash book kaisa कैश", "💵  Cash Book · कैश", "cashbook", "AccountsReports"),
        ("day book daybook all transactions entries sab entry aaj ka hisab डे बुक", "📒  Day Book", "daybook", "AccountsReports"),
        ("reports report excel xls download all ca accountant month end pack mis sab report रिपोर्ट", "📊  Reports · रिपोर्ट", "reports", "Reports"),
        ("tools backup बैकअप टूल्स", "🛠  Tools · टूल्स", "tools", "CompanySetup"),
        ("invoice studio bill design template print look layout logo थर्मल बिल स्टूडियो", "🎨  Invoice Studio · बिल स्टूडियो", "studio", "CompanySetup"),
        ("move from old software import data excel tally vyapar marg busy bring shift transfer purana", "Move from old software", "migration", "CompanySetup"),
        ("plans pricing price prices cost subscription renew buy upgrade monthly yearly kimat daam plan", "Plans & Pricing", "plans", "CompanySetup"),
        ("expense expenses kharch खर्च rent electricity fuel salary", "🧾  Expenses · खर्च", "expenses", "Vouchers"),
        ("transaction messages whatsapp sms send bill history outbox connect qr", "✉  Transaction Messages · लेन-देन संदेश", "transactionmessages", "CompanySetup"),
        ("cloud account meltedex cloud sync sign in subscription staff people access pcs phones devices", "☁  Cloud Account", "cloudaccount", "CloudAccount"),
        ("help support contact call whatsapp phone anydesk remote assistance madad sahayata मदद सहायता", "?  Help & Support · मदद", "support", ""),
    ];

    /// <summary>
    /// Same shape and rules as Screens; because both tables are always concatenated in this order,
    /// search rows and first-key lookups list main screens before these.
    /// </summary>
    private static readonly (string Names, string Label, string Key, string? Right)[] AdvancedScreens =
    [
        ("application preferences settings menu essentials all features sidebar", "Application Preferences", "preferences", "CompanySetup"),
        ("sales return credit note", "Sales Return", "salesreturn", "SalesInvoice"),
        ("sales return list credit notes", "Sales Return List", "returnlist", "SalesInvoice"),
        ("money in receipt collection", "Money In", "moneyin", "Vouchers"),
        ("money out supplier payment", "Money Out", "moneyout", "Vouchers"),
        ("voucher list", "Vouchers", "vouchers", "Vouchers"),
        ("sales order quotation quote estimate kotation", "Sales Order / Quotation", "salesorder", "SalesInvoice"),
        ("pending sales orders quotation quote estimate kotation challan delivery job work approval transfer", "Orders & Quotations", "pendingorders", "SalesInvoice"),
        ("purchase return debit note", "Purchase Return", "purchasereturn", "PurchaseInvoice"),
        ("purchase return list", "Purchase Return List", "purchasereturnlist", "PurchaseInvoice"),
        ("stock ledger movement", "Stock Ledger", "stockledger", "Reports"),
        ("stock adjustment correction", "Stock Adjustment", "stockadjust", "Items"),
        ("production manufacturing", "Production", "production", "Items"),
        ("accounts khata khate ledger ledgers statement vivran account bank party account लेज़र खाते", "Ledgers · खाते", "accounts", "AccountsReports"),
        ("trial balance talpat", "Trial Balance", "trialbalance", "AccountsReports"),
        ("balance sheet", "Balance Sheet", "balancesheet", "AccountsReports"),
        ("gst summary tax report", "GST Summary", "gstsummary", "AccountsReports"),
        ("itc reversal input tax credit", "ITC Reversal", "itcreversal", "AccountsReports"),
        ("journal voucher accounting entry", "Journal Voucher", "journal", "Vouchers"),
        ("company setup business gst settings store profile shop firm gstin", "Company Setup", "company", "CompanySetup"),
        ("users staff login", "Users", "users", "Users"),
        ("permissions roles access", "Permissions", "permissions", "Users"),
        ("audit log history changes", "Audit Log", "audit", "Users"),
    ];

    /// <summary>Every screen key the palette may offer, plus home.</summary>
    public static IReadOnlyCollection<string> AllScreenKeys { get; } = Screens
        .Concat(AdvancedScreens)
        .Select(screen => screen.Key)
        .Append("home")
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The session answers every rights check and supplies CurrentCompany for the per-screen
    /// conditions in CanOpen.
    /// </summary>
    private readonly IExecutionContext _session;
    private readonly MasterDataService _data;
    private readonly InvoiceService _invoices;
    /// <summary>
    /// May be null; then the serial lookup in BuildRows is skipped entirely.
    /// </summary>
    private readonly SerialService? _serials;

    /// <summary>
    /// The serial service is optional, so callers without one still get screens, items, parties and
    /// bills.
    /// </summary>
    public CommandSearchService(IExecutionContext session, MasterDataService data, InvoiceService invoices, SerialService? serials = null)
    {
        _session = session;
        _data = data;
        _invoices = invoices;
        _serials = serials;
    }

    /// <summary>
    /// A null query becomes empty after the null-conditional Trim, and an empty query lists every
    /// openable screen and then stops before any data lookup.
    /// </summary>
    public List<CommandSearchRow> Search(string query) => BuildRows(query?.Trim() ?? string.Empty, _session, _data, _invoices, _serials);

    public CommandSearchRow? FindScreen(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // Home is answered before the tables are searched, so it needs no right, although its
        // table entry names Reports.
        if (string.Equals(key, "home", StringComparison.OrdinalIgnoreCase))
        {
            return new CommandSearchRow("Home", "home");
        }

        // A known screen the user may not open is answered like an unknown key.
        foreach (var screen in Screens.Concat(AdvancedScreens))
        {
            if (string.Equals(screen.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                // The row uses the table label, and only the first matching entry across both
                // tables is considered.
                return CanOpen(screen, _session, _data) ? new CommandSearchRow(screen.Label, screen.Key) : null;
            }
        }

        return null;
    }

    /// <summary>Whether <see cref="FindScreen"/> would open this key for the signed-in user.</summary>
    public bool CanOpenScreen(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        if (string.Equals(key, "home", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // When no key matches, FirstOrDefault yields the default tuple whose Key is null, which
        // the next line checks.
        var screen = Screens.Concat(AdvancedScreens)
            .FirstOrDefault(screen => string.Equals(screen.Key, key, StringComparison.OrdinalIgnoreCase));
        return screen.Key is not null && CanOpen(screen, _session, _data);
    }

    /// <summary>
    /// Row order is fixed: screens, serial stories, items, parties, sales bills, purchase bills.
    /// </summary>
    public static List<CommandSearchRow> BuildRows(string query, IExecutionContext session, MasterDataService data, InvoiceService invoices, SerialService? serials = null)
    {
        var rows = new List<CommandSearchRow>();
        // CanOpen runs for every screen on each search, so the company checks and data calls it
        // makes are repeated per call.
        var openable = Screens.Concat(AdvancedScreens)
            .Where(screen => CanOpen(screen, session, data))
            .ToList();
        // Contains matching is tried against all openable screens first; fuzzy matching is used
        // only when this list is empty, so one exact hit suppresses all near-misses.
        var containing = openable
            .Where(screen => ContainsMatch(screen.Names, screen.Label, query))
            .ToList();
        // For example "trialbalance" does not appear literally in "trial balance talpat", but its
        // squashed form does, so it lands in containing and no fuzzy pass runs.
        foreach (var screen in containing.Count > 0 ? containing : openable.Where(screen => ScreenMatches(screen.Names, screen.Label, query)))
        {
            rows.Add(new CommandSearchRow(screen.Label, screen.Key));
        }

        // A single character only ever filters screens; the data services are not queried.
        if (query.Length < 2)
        {
            return rows;
        }

        // A typed serial or IMEI found in the serial book comes first, with its stock state and the bill that sold it.
        var serialNumber = serials is null ? null : SerialNumbers.Normalize(query);
        // All four conditions must hold: a serial service, a non-null normalized number, at least
        // six characters after normalizing, and the Items view right.
        if (serials is not null && serialNumber is not null && serialNumber.Length >= 6 && session.Can("Items", PermissionAction.View))
        {
            // At most three stories are shown, and each can add one or two rows.
            foreach (var story in serials.Find(serialNumber).Take(3))
            {
                rows.AddRange(SerialRows(story, session));
            }
        }

        if (session.Can("Items", PermissionAction.View))
        {
            // Similar items only fill the space a short list of direct matches leaves.
            // Stock is shown in packs when the item has a pack defined.
            foreach (var item in data.Items(query, true, 4).Concat(data.SimilarItems(query, 4)).DistinctBy(item => item.Id).Take(4))
            {
                // With a pack, stock, rate and unit are all expressed per pack so the three agree;
                // without one, stock prints with up to two decimals, e.g. 12.5 and "kg" give "12.5
                // kg", while 12 with no unit gives "12" after Trim.
                var stock = PackUnitService.HasPack(item)
                    ? PackConversionService.StockText(item.CurrentStockQty, item.UnitsPerPack, item.PackName, item.PrimaryUnit?.Symbol ?? "unit")
                    : $"{item.CurrentStockQty:0.##} {item.PrimaryUnit?.Symbol}".Trim();
                var rate = PackUnitService.HasPack(item) ? PackUnitService.ToDisplayRate(item, item.SaleRate, false) : item.SaleRate;
                var unit = PackUnitService.HasPack(item) ? item.PackName : item.PrimaryUnit?.Symbol;
                // The row opens the items screen itself and carries no document target.
                rows.Add(new CommandSearchRow($"📦  {item.ItemName}   —   stock {stock} · ₹{rate:N0} / {unit}", "itemsmaster"));
            }
        }

        if (session.Can("Parties", PermissionAction.View))
        {
            // Direct matches come first, similar parties fill the remainder, and duplicates by Id
            // are dropped before the cap of four.
            foreach (var party in data.Parties(query, null, 4).Concat(data.SimilarParties(query, 4)).DistinctBy(party => party.Id).Take(4))
            {
                rows.Add(new CommandSearchRow("👤  " + party.Name, "parties"));
            }
        }

        if (session.Can("SalesInvoice", PermissionAction.View))
        {
            // Each bill row carries a document target so picking it opens that bill; totals print
            // rounded to whole rupees.
            foreach (var invoice in invoices.SuggestSales(query, 4))
            {
                rows.Add(new CommandSearchRow($"🧾  {invoice.InvoiceNumber} · {invoice.Party?.Name} · ₹{invoice.GrandTotal:N0}", "sales",
                    new DocumentTarget(DocumentKind.SalesInvoice, invoice.Id)));
            }
        }

        if (session.Can("PurchaseInvoice", PermissionAction.View))
        {
            foreach (var invoice in invoices.SuggestPurchases(query, 4))
            {
                // The challan number rides along when the bill has one.
                var challan = string.IsNullOrWhiteSpace(invoice.DeliveryChallanNumber) ? "" : " · challan " + invoice.DeliveryChallanNumber;
                // Purchase rows go to the purchases screen with a purchase-invoice target,
                // mirroring the sales rows.
                rows.Add(new CommandSearchRow($"🧾  {invoice.InvoiceNumber} · {invoice.Party?.Name} · ₹{invoice.GrandTotal:N0}{challan}", "purchases",
                    new DocumentTarget(DocumentKind.PurchaseInvoice, invoice.Id)));
            }
        }

        return rows;
    }

    /// <summary>
    /// One stored phone's whole story, as palette rows. When it was sold and the user may see sales, the row
    /// opens the bill; otherwise it opens the items screen.
    /// </summary>
    private static IEnumerable<CommandSearchRow> SerialRows(SerialStory story, IExecutionContext session)
    {
        // A single number holding letters is a serial number; anything else is an IMEI.
        var kind = story.Number2 is null && story.Number.Any(char.IsLetter) ? "S/N" : "IMEI";
        // The latest Sold step is taken, so a phone sold more than once shows its last sale; a
        // Sold status with no Sold step falls through to "not in the shop".
        var sale = story.Status == SerialStatus.Sold ? story.Steps.LastOrDefault(step => step.Kind == SerialMovementKind.Sold) : null;
        var state = story.Status switch
        {
            SerialStatus.InStock => "in stock",
            SerialStatus.Sold when sale is not null => $"sold to {sale.PartyName} · {sale.DocumentNumber} · {sale.Date:dd-MM-yyyy}",
            SerialStatus.ReturnedToSupplier => "returned to supplier",
            _ => "not in the shop",
        };
        // Only date parts are compared, so a warranty ending today still reads as in warranty.
        var warranty = story.WarrantyTill is { } till
            ? (till.Date >= DateTime.Today ? $" · in warranty till {till:dd-MM-yyyy}" : $" · warranty ended {till:dd-MM-yyyy}")
            : "";
        // Only the tail of the number is shown, not the full serial or IMEI.
        var label = $"▥  {story.ItemName} · {kind} …{SerialNumbers.Tail(story.Number)} · {state}{warranty}";
        // A sale without a document id skips straight to the items-screen row.
        if (sale?.DocumentId is { } billId)
        {
            if (session.Can("SalesInvoice", PermissionAction.View))
            {
                yield return new CommandSearchRow(label, "sales",
                    new DocumentTarget(DocumentKind.SalesInvoice, billId));
                // Users who may create sales can start the return of this phone straight from here.
                if (session.Can("SalesInvoice", PermissionAction.Create))
                {
                    // The return row reuses the bill id and also carries the phone's number in the
                    // target.
                    yield return new CommandSearchRow($"↩  Return this phone · {sale.DocumentNumber}", "salesreturn",
                        new DocumentTarget(DocumentKind.SalesInvoice, billId, null, story.Number));
                }

                // Stopping here means a sales-viewing user never also gets the items-screen row
                // for a sold phone.
                yield break;
            }
        }

        // Reached for unsold phones, sales without a bill id, or users without sales view;
        // BuildRows has already required the Items view right.
        yield return new CommandSearchRow(label, "itemsmaster");
    }

    private static bool CanOpen((string Names, string Label, string Key, string? Right) screen, IExecutionContext session, MasterDataService data)
    {
        // Support opens for every user.
        if (screen.Key == "support") return true;
        // With no current company the business type check is true, so the screen then depends only
        // on whether any batch-tracked items exist.
        if (screen.Key == "expiry" && session.CurrentCompany?.BusinessType != BusinessType.Pharmacy && !data.AnyBatchTrackedItems()) return false;
        // File GST needs a current company with at least one filing identity.
        if (screen.Key == "filegst" && (session.CurrentCompany is not { } company || GstFilingIdentity.Choices(company).Count == 0)) return false;
        // GSTR-2B needs at least one filing identity on the Regular scheme, not just any identity.
        if (screen.Key == "gstr2b" && (session.CurrentCompany is not { } gstr2BCompany
            || !GstFilingIdentity.Choices(gstr2BCompany).Any(identity => identity.Scheme == GstScheme.Regular))) return false;
        // ITC reversal is shown only when a company is set and its own scheme is Regular.
        if (screen.Key == "itcreversal" && (session.CurrentCompany is null || session.CurrentCompany.GstScheme != GstScheme.Regular)) return false;
        // GST summary is hidden only for a Composition company and stays visible when no company
        // is set.
        if (screen.Key == "gstsummary" && (session.CurrentCompany is not null && session.CurrentCompany.GstScheme == GstScheme.Composition)) return false;
        if (screen.Key == "production" && data.IsLiveCloudFirm()) return false;
        // For example "counter" checks Create on SalesInvoice, "stockcount" checks Edit on Items,
        // and "stock" checks View on Reports.
        var action = screen.Key is "counter" or "newsale" or "moneyin" or "journal" or "expenses" or "moneyout"
            or "bulkitems" or "bulkpurchase" or "bulkparties" or "salesreturn" or "salesorder" or "purchasereturn"
            ? PermissionAction.Create
            : screen.Key is "stockcount" or "stockadjust" or "production" or "migration"
                ? PermissionAction.Edit
                : PermissionAction.View;
        return session.Can(screen.Right, action);
    }

    private static bool ContainsMatch(string names, string label, string query)
    {
        // An empty query matches every screen; otherwise a case-insensitive substring of the names
        // or the label is enough.
        if (query.Length == 0 || names.Contains(query, StringComparison.OrdinalIgnoreCase) || label.Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The squashed form is used only when it keeps at least three characters, which stops very
        // short queries from matching inside joined words.
        var squashedQuery = Squash(query);
        return squashedQuery.Length >= 3
            && (Squash(names).Contains(squashedQuery, StringComparison.OrdinalIgnoreCase) || Squash(label).Contains(squashedQuery, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Falls back to fuzzy matching for near-misses when nothing contains the typed text; only for queries of
    /// three or more characters.
    /// </summary>
    private static bool ScreenMatches(string names, string label, string query)
    {
        if (ContainsMatch(names, label, query))
        {
            return true;
        }

        // Names and label are given as two candidates and any single result counts as a match;
        // queries under three characters never reach the fuzzy engine.
        return query.Length >= 3 && ProductSuggestionEngine.Search(
            [new ProductSuggestion(names, false), new ProductSuggestion(label, false)],
            query, 1).Count > 0;
    }

    /// <summary>Drops spaces, dashes, underscores and dots — "stockadjust" then finds "Stock Adjustment".</summary>
    private static string Squash(string text) => new(text.Where(c => !char.IsWhiteSpace(c) && c is not '-' and not '_' and not '.').ToArray());
}
