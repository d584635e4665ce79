/*
 * Defines the closed vocabulary that a generated query plan is checked against. It covers the
 * outcome and code lists, the period tokens with the parameter names each one accepts, the compare
 * and compose tokens, and, for every dataset, its measures, groupings and filterable fields. Each
 * filterable field carries a kind, and OperatorsByKind maps that kind to its allowed comparisons,
 * so an operator is resolved as dataset, then field kind, then operator set. For example,
 * sales.grossAmount is a Number and may take gt, while documents.amount is a QuotedNumber and may
 * not take ne. Every set is built once by a static initialiser, exposed read-only, and matched
 * ordinally, so case matters.
 */
namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// ***THE MACHINE CATALOGUE — the MUST.xlsx guardrail denominators.***
///
/// Five rules, verbatim:
/// 1. Only catalogue datasets. A dataset name that isn't in this file can't be produced.
/// 2. Measures and dimensions are a defined set per dataset — one these four questions share.
/// 3. The operator set is defined per field type. A field contributes the operators of its kind.
/// 4. Named filter values come from a fixed vocabulary; an entity is carried by id. The wire carries
///    JSON, and a filter value is an id or a number, never a name — and the machine names an id.
/// 5. Macro is a fixed enum resolved to a range on the firm's fiscal year at run time. Nothing fixes a
///    relative date to a moment; last day is last day forever.
///
/// This file has two jobs, and every one of them is a way of stopping the machine from being wrong:
///     - <see cref="Datasets"/> is what the machine may name.
///     - <see cref="OperatorsByKind"/> is what it may compare a field with.
///
/// The closed sets — comparison tokens, compose operations, period tokens, period refinements —
/// are fixed in the value contract (<c>Meltedex.Billing.Contracts.Ask.AskContract</c>); they are what the
/// value parser accepts and layer 1 checks.
///
/// There is one dataset per KIND of row, never one per report. A report equals a view chosen from the
/// firm's layouts, so the composer emits the dataset and the view and the two cannot drift apart.
/// </summary>
public static class AskCatalogue
{
    /// <summary>
    /// The literal "default" appears in no dataset's measure set, so CanSortBy rejects it as a sort
    /// field and it never collides with a real measure name.
    /// </summary>
    public const string DefaultMeasure = "default";

    /// <summary>
    /// The item card and the profit-and-loss datasets by name, for checks that single them out.
    /// </summary>
    public const string Items = "item", ProfitLoss = "profitLoss";

    // outcomes the grammar has a value for --------------------------------------------------------

    public static readonly IReadOnlySet<string> Outcomes = Set(
        "report", "lookup", "entity", "explain", "guidance", "clarify", "unsupported", "none");

    /// <summary>Codes a clarify outcome carries: the readings the user must pick between.</summary>
    public static readonly IReadOnlySet<string> ClarifyCodes = Set(
        "outstanding_direction", "credit_or_unpaid", "credit_or_unpaid_dated", "money_in_vs_sales",
        "profit_meaning", "gst_period", "purchase_vs_expense", "which_report", "which_document",
        "which_ranking", "which_party", "which_item", "invalid_date", "invalid_range");

    // codes an unsupported outcome carries --------------------------------------------------------
    public static readonly IReadOnlySet<string> UnsupportedCodes = Set(
        "write_action", "forecast", "out_of_scope", "not_stored", "raw_query", "other_firm",
        "too_long", "unsupported_script", "not_in_catalogue", "unavailable_history");

    // level tokens — used by more than one field, so declared once ------------------------------
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> PeriodTokens =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal)
        {
            ["today"] = Set(), ["yesterday"] = Set(), ["this_week"] = Set(), ["last_week"] = Set(), ["this_month"] = Set(), ["last_month"] = Set(),
            ["month"] = Set("month", "year"),
            ["this_quarter"] = Set(), ["last_quarter"] = Set(),
            ["this_fy"] = Set(), ["last_fy"] = Set(), ["fy"] = Set("year"),
            ["last_n_days"] = Set("n"), ["date"] = Set("day", "month", "year"),
            ["range"] = Set("from", "to"), ["as_of_today"] = Set(), ["as_of"] = Set("from"),
            ["all_history"] = Set(), // opening balance, stock as of now — asking it needs no period at all
        };

    /// <summary>
    /// The three tokens a comparison may name, kept separate from the period tokens because a
    /// comparison is stated relative to a period the plan has already resolved.
    /// </summary>
    public static readonly IReadOnlySet<string> CompareTokens = Set(
        "previous_period", "previous_full_period", "previous_year");

    /// <summary>
    /// Mixed casing such as complementShare and setDifference must match exactly, because every set
    /// here is built with ordinal comparison.
    /// </summary>
    public static readonly IReadOnlySet<string> ComposeOps = Set(
        "change", "share", "complementShare", "ratio", "setDifference", "intersect", "compareColumns");

    /// <summary>
    /// Only these two lowercase spellings pass; "ASC" or "Desc" fail the ordinal lookup.
    /// </summary>
    public static readonly IReadOnlySet<string> SortDirections = Set("asc", "desc");
    /// <summary>
    /// The export formats a plan may request; anything outside these two is not in the set.
    /// </summary>
    public static readonly IReadOnlySet<string> Exports = Set("xlsx", "pdf");

    // ===== operator sets, keyed by field kind ===================================================

    public static readonly IReadOnlyDictionary<AskFieldKind, IReadOnlySet<string>> OperatorsByKind =
        new Dictionary<AskFieldKind, IReadOnlySet<string>>
        {
            [AskFieldKind.Entity]          = Set("eq", "ne", "in"),
            [AskFieldKind.Choice]          = Set("eq", "ne", "in"),
            [AskFieldKind.EntityOrChoice]  = Set("eq", "ne", "in"),
            [AskFieldKind.Number]          = Set("eq", "ne", "gt", "ge", "lt", "le"),
            [AskFieldKind.QuotedNumber]    = Set("eq", "gt", "ge", "lt", "le"),
            [AskFieldKind.Flag]            = Set("eq"),
            [AskFieldKind.Date]            = Set("eq", "gt", "ge", "lt", "le"),
            [AskFieldKind.Computed]        = Set("gt", "ge", "lt", "le"),
        };

    /// <summary>
    /// Shorthand for an Entity field, which is carried by id and compared only with eq, ne or in.
    /// Being a property, it builds a fresh definition on every read, so no two filter entries share
    /// one instance.
    /// </summary>
    private static AskFieldDefinition E => new(AskFieldKind.Entity);
    /// <summary>
    /// Shorthand for a plain Number field, which is the only kind that allows ne together with the
    /// ordering operators.
    /// </summary>
    private static AskFieldDefinition N => new(AskFieldKind.Number);
    /// <summary>
    /// Shorthand for a Flag field, whose single operator is eq.
    /// </summary>
    private static AskFieldDefinition F => new(AskFieldKind.Flag);
    /// <summary>
    /// Builds a Choice field from literal options, such as C("posted", "cancelled"), wrapping them
    /// into an ordinal set so repeated options collapse.
    /// </summary>
    private static AskFieldDefinition C(params string[] choices) => new(AskFieldKind.Choice, Set(choices));
    /// <summary>
    /// Reuses an existing set instance, so PaymentModes and MoneyModes are shared read-only by
    /// every dataset that names them rather than copied per field.
    /// </summary>
    private static AskFieldDefinition C(IReadOnlySet<string> choices) => new(AskFieldKind.Choice, choices);

    /// <summary>
    /// Unlike MoneyModes, this set includes credit and mixed, and it is used for the paymentMode
    /// filters of sales, purchases and documents.
    /// </summary>
    private static readonly IReadOnlySet<string> PaymentModes = Set(
        "cash", "upi", "card", "cheque", "neft", "credit", "mixed", "other");

    /// <summary>
    /// Receipts and payments filter their mode field with this narrower set, so a mode of credit or
    /// mixed fails there even though sales accepts it.
    /// </summary>
    private static readonly IReadOnlySet<string> MoneyModes = Set("cash", "upi", "card", "cheque", "neft", "other");

    /// <summary>
    /// Used only by the documents dataset's kind filter, and it lists order and quotation kinds
    /// that no dataset of their own covers.
    /// </summary>
    private static readonly IReadOnlySet<string> DocumentKinds = Set(
        "sales", "purchase", "salesReturn", "purchaseReturn", "receipt", "payment", "expense",
        "journal", "salesOrder", "purchaseOrder", "quotation");

    // the time grains a dated dataset may be grouped by -------------------------------------------
    private static readonly string[] Time = ["date", "day", "week", "month", "quarter"];

    /// <summary>
    /// Static field initialisers run in textual order, so Time, PaymentModes, MoneyModes and
    /// DocumentKinds must stay declared above this line, or the spreads and C(...) calls would see
    /// null. Dated datasets spread Time into their dimensions, while snapshot datasets such as
    /// outstanding, stock and cashBank omit it and so cannot be grouped by a time grain.
    /// ToDictionary throws on a repeated name, so adding a second dataset with an existing name
    /// fails type initialisation instead of silently replacing the first. A dataset with empty
    /// measures and dimensions, such as documents or item, can still be filtered.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, AskDatasetDefinition> Datasets = new[]
    {
        // ----- money received and paid -----
        D("sales",
            measures:   ["billCount", "taxableValue", "taxAmount", "grossAmount", "returnsAmount",
                          "netAmount", "receivedAtBill", "dueAmount", "avgBillValue"],
            dimensions: [..Time, "party", "partyCity", "paymentMode", "creditOrCash",
                          "status", "createdBy", "taxType", "document"],
            filters: new()
            {
                ["party"] = E, ["partyCity"] = E, ["paymentMode"] = C(PaymentModes),
                ["creditOrCash"] = C("credit", "cash"), ["status"] = C("posted", "cancelled"),
                ["createdBy"] = E, ["taxType"] = C("intraState", "interState"),
                ["partyIsWholesale"] = F, ["grossAmount"] = N, ["netAmount"] = N, ["taxableValue"] = N,
            }),

        D("salesLines",
            measures:   ["quantity", "freeQuantity", "taxableValue", "taxAmount", "lineTotal",
                          "estimatedGrossProfit", "avgRate"],
            dimensions: [..Time, "item", "category", "hsn", "gstRate", "batch", "party", "document"],
            filters: new()
            {
                ["item"] = E, ["category"] = E, ["hsn"] = E, ["gstRate"] = N, ["batch"] = E,
                ["party"] = E, ["quantity"] = N, ["taxableValue"] = N,
                ["change"] = new(AskFieldKind.Computed), // both line tables carry change
            }),

        D("salesReturns",
            measures:   ["noteCount", "taxableValue", "taxAmount", "amount"],
            dimensions: [..Time, "party", "item", "document"],
            filters: new() { ["party"] = E, ["item"] = E, ["amount"] = N }),

        // ----- bought -----
        D("purchases",
            measures:   ["billCount", "taxableValue", "taxAmount", "grossAmount", "returnsAmount",
                          "netAmount", "paidAtBill", "dueAmount", "itcAmount"],
            dimensions: [..Time, "supplier", "supplierCity", "paymentMode", "creditOrCash",
                          "status", "taxType", "document"],
            filters: new()
            {
                ["supplier"] = E, ["supplierCity"] = E, ["paymentMode"] = C(PaymentModes),
                ["creditOrCash"] = C("credit", "cash"), ["status"] = C("posted", "cancelled"),
                ["taxType"] = C("intraState", "interState"), ["itcEligible"] = F,
                ["grossAmount"] = N, ["netAmount"] = N, ["taxableValue"] = N,
            }),

        D("purchaseLines",
            measures:   ["quantity", "taxableValue", "taxAmount", "lineTotal", "avgRate", "lastPurchase"],
            dimensions: [..Time, "item", "category", "hsn", "supplier", "batch", "document"],
            filters: new()
            {
                ["item"] = E, ["category"] = E, ["hsn"] = E, ["supplier"] = E, ["batch"] = E,
                ["quantity"] = N, ["change"] = new(AskFieldKind.Computed),
            }),

        D("purchaseReturns",
            measures:   ["noteCount", "taxableValue", "taxAmount", "amount"],
            dimensions: [..Time, "supplier", "item", "document"],
            filters: new() { ["supplier"] = E, ["item"] = E, ["amount"] = N }),

        // ----- cash taken and spent against a bill; money beside one is expenses -----
        D("receipts",
            measures:   ["amount", "count"],
            dimensions: [..Time, "party", "mode", "account", "document"],
            filters: new()
            {
                ["party"] = E, ["mode"] = C(MoneyModes),
                ["account"] = new(AskFieldKind.EntityOrChoice, Set("cash", "upi", "card")),
                ["amount"] = N,
            }),

        D("payments",
            measures:   ["amount", "count"],
            dimensions: [..Time, "supplier", "mode", "account", "document"],
            filters: new()
            {
                ["supplier"] = E, ["mode"] = C(MoneyModes),
                ["account"] = new(AskFieldKind.EntityOrChoice, Set("cash", "upi", "card")),
                ["amount"] = N,
            }),

        // An EXPENSE is the money this firm spent on something that is NOT merchandise — rent, freight,
        // a customer refund. The expense voucher is its own type; the journal that carries only a
        // contra (cash down, debit to expenses) is a transfer between accounts and is NOT counted.
        // gstItc is the input tax those expenses carry forward, so a report can pair its gross with the
        // cost that actually fell on the firm alongside it.
        D("expenses",
            measures:   ["amount", "gstItc", "count", "unpaid"],
            dimensions: [..Time, "expenseHead", "paidStatus", "supplier", "document"],
            filters: new()
            {
                ["expenseHead"] = E,
                ["paidStatus"]  = C("paid", "partPaid", "unpaid"),
                ["supplier"]    = E, ["amount"] = N,
            }),

        // ----- the balances -----
        D("outstanding",
            measures:   ["balance", "billCount", "partyCount", "oldestDays", "overdueAmount"],
            dimensions: ["party", "ageBucket", "document", "dueDate"],
            filters: new()
            {
                ["direction"] = C("receivable", "payable"), ["party"] = E, ["overdue"] = F,
                ["balance"] = N, ["ageBucket"] = C("0-30", "31-60", "61-90", "90+"),
            }),

        D("partyStatement",
            measures:   ["opening", "debit", "credit", "closing"],
            dimensions: ["document"],
            filters: new() { ["party"] = E }),

        // ----- stock -----
        D("stock",
            measures:   ["quantity", "value", "reorderLevel", "daysOfCover", "itemCount"],
            dimensions: ["item", "category", "rack"],
            filters: new()
            {
                ["item"] = E, ["category"] = E, ["belowReorder"] = F, ["quantity"] = N,
                ["soldInPeriod"] = F, ["tracksBatches"] = F,
            }),

        D("stockMovements",
            measures:   ["qtyIn", "qtyOut", "net"],
            dimensions: [..Time, "item", "type", "document"],
            filters: new()
            {
                ["item"] = E,
                ["type"] = C("purchase", "sale", "salesReturn", "purchaseReturn", "adjustment",
                              "opening", "production"),
            }),

        D("batches",
            measures:   ["quantity"],
            dimensions: ["item", "batch", "expiryMonth"],
            filters: new()
            {
                ["item"] = E, ["batch"] = E,
                ["expiringWithinDays"] = N, ["expired"] = F,
                ["expiryBefore"] = new(AskFieldKind.Date),
            }),

        // ----- cash, tax, profit -----
        D("cashBank",
            measures:   ["balance"],
            dimensions: ["account", "mode"],
            filters: new()
            {
                ["account"] = new(AskFieldKind.EntityOrChoice, Set("cash", "upi", "card")),
                ["accountGroup"] = C("cash", "bank"),
            }),

        D("gst",
            measures:   ["outputTax", "itc", "payable", "carryForward", "taxable",
                          "cgst", "sgst", "igst", "cess"],
            dimensions: ["head", "hsn", "rate", "direction"],
            filters: new()
            {
                ["direction"] = C("outward", "inward"), ["hsn"] = E, ["rate"] = N,
            }),

        D("profitLoss",
            measures:   ["amount", "grossProfit", "netProfit"],
            dimensions: ["group"],
            filters: new()),

        D("balances",
            measures:   ["debit", "credit", "balance"],
            dimensions: ["ledger", "group"],
            filters: new() { ["ledger"] = E, ["group"] = E }),

        // ----- operations -----
        D("dayClose",
            measures:   ["salesByTender", "receipts", "payments", "expenses", "cashExpected"],
            dimensions: ["mode"],
            filters: new()),

        D("documents",
            measures:   [],
            dimensions: [],
            filters: new()
            {
                ["kind"] = C(DocumentKinds), ["number"] = E, ["party"] = E, ["supplier"] = E,
                ["item"] = E, ["amount"] = new(AskFieldKind.QuotedNumber),
                ["status"] = C("posted", "cancelled"), ["paymentMode"] = C(PaymentModes),
                ["expenseHead"] = E,
                ["challan"] = E, ["supplierBill"] = E, ["batch"] = E,
            }),

        D("item",
            measures:   ["saleRate", "purchaseRate", "lastPurchase", "lastSale", "stock", "gstRate",
                         "reorderLevel", "mrp", "stockValue", "batches"],
            dimensions: [],
            filters: new() { ["item"] = E }),

        D("party",
            measures:   ["balance", "openBills", "phone", "city", "gstin", "lastBill", "creditDays"],
            dimensions: [],
            filters: new() { ["party"] = E }),

        D("audit",
            measures:   ["count"],
            dimensions: ["date", "user", "action", "entity"],
            filters: new() { ["user"] = E, ["action"] = E, ["entity"] = E }),
    }.ToDictionary(d => d.Name, StringComparer.Ordinal);

    // -----------------------------------------------------------------------------------------

    /// <summary>A dataset sorts by its own measures and dimensions, and always by date or change.</summary>
    public static bool CanSortBy(AskDatasetDefinition dataset, string field) =>
        dataset.Measures.Contains(field) || dataset.Dimensions.Contains(field)
        || field is "date" or "change";

    /// <summary>
    /// Turns the measure and dimension arrays into ordinal sets but passes the filter dictionary
    /// through as built. Because that dictionary uses the default string comparer, which is
    /// ordinal, filter field lookups are case-sensitive too.
    /// </summary>
    private static AskDatasetDefinition D(
        string name, string[] measures, string[] dimensions, Dictionary<string, AskFieldDefinition> filters) =>
        new(name, Set(measures), Set(dimensions), filters);

    /// <summary>
    /// Every vocabulary set in this class comes through here, which is what makes all lookups
    /// ordinal and case-sensitive. With no arguments it yields an empty set, which is how
    /// PeriodTokens marks tokens like today as taking no parameters, whereas month accepts only
    /// month and year.
    /// </summary>
    private static IReadOnlySet<string> Set(params string[] values) =>
        new HashSet<string>(values, StringComparer.Ordinal);
}
