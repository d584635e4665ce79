/*
 * Grades each step of an asking plan against a caller-supplied "can view this module" predicate,
 * without doing any I/O. Static tables list the modules each dataset needs, the extra modules
 * certain fields need, the default card bundles, and the module behind each document kind. An
 * entry joined with "|" passes when any one of its modules is granted. Check walks the steps in
 * order, gathering missing modules and droppable fields for each, and carries blocked step ids
 * forward so that steps referencing them fail too. The smaller helpers reuse the same tables for
 * entity grounding, field visibility and document row scoping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// Decides which plan step the asking user may see. This is enforced in code, so an injection-steered model
/// cannot exfiltrate a module it was never allowed to read. A dataset is allowed only if every module it
/// reads is granted. The asymmetric cross-module cases — "what do I owe the supplier who sent me goods",
/// P&amp;L margins, documents across kinds — are why a flat per-dataset allow-list would invert: owners pass,
/// narrower roles fail. Row scoping is a single <c>module → kind</c> table for now.
/// Pure: no I/O, no handler logic — unit-testable without the host.
/// </summary>
public static class AskCapabilityPolicy
{
    // Module keys: the auth-menu keys the frontend reads (DashboardService.CanViewModule). The legible seam.
    private const string Sales = "SalesInvoice", Purchases = "PurchaseInvoice", Vouchers = "Vouchers", Reports = "Reports",
        Items = "Items", Parties = "Parties", Ledgers = "Ledgers", Users = "Users", Accounts = "AccountsReports";

    /// <summary>Modules a step's dataset reads. A step passes only when EVERY module is granted.</summary>
    private static readonly IReadOnlyDictionary<string, string[]> DatasetNeeds = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["sales"] = new[] { Sales }, ["salesLines"] = new[] { Sales }, ["salesReturns"] = new[] { Sales },
        ["purchases"] = new[] { Purchases }, ["purchaseLines"] = new[] { Purchases }, ["purchaseReturns"] = new[] { Purchases },
        ["receipts"] = new[] { Vouchers }, ["payments"] = new[] { Vouchers }, ["expenses"] = new[] { Vouchers },
        ["outstanding"] = new[] { Parties, Reports }, ["partyStatement"] = new[] { Parties, Vouchers },
        ["stock"] = new[] { Items }, ["stockMovements"] = new[] { Items }, ["batches"] = new[] { Items },
        ["cashBank"] = new[] { Vouchers, Accounts }, ["gst"] = new[] { Accounts }, ["profitLoss"] = new[] { Accounts },
        ["balances"] = new[] { Accounts, Ledgers }, ["dayClose"] = new[] { Reports },
        // Documents are per-kind: see DocumentKindModule — the step is scoped to the readable kinds.
        ["documents"] = Array.Empty<string>(),
        ["item"] = new[] { Items }, ["party"] = new[] { Parties }, ["audit"] = new[] { Users },
    };

    /// <summary>Per-field needs for fields whose module differs from (or joins to) the rest of their dataset.</summary>
    private static readonly IReadOnlyDictionary<string, string[]> FieldNeeds = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["salesLines.estimatedGrossProfit"] = new[] { Accounts },
        ["sales.createdBy"] = new[] { Users },
        ["stock.value"] = new[] { Accounts },
        ["item.purchaseRate"] = new[] { Purchases }, ["item.lastPurchase"] = new[] { Purchases }, ["item.lastSale"] = new[] { Sales },
        ["item.stockValue"] = new[] { Accounts },
        // The party card's balance fields are readable with either invoice module.
        ["party.balance"] = new[] { $"{Sales}|{Purchases}" }, ["party.openBills"] = new[] { $"{Sales}|{Purchases}" },
        ["party.lastBill"] = new[] { $"{Sales}|{Purchases}" }, ["party.netBalance"] = new[] { $"{Sales}|{Purchases}" },
        ["party.direction"] = new[] { $"{Sales}|{Purchases}" }, ["party.overdueAmount"] = new[] { $"{Sales}|{Purchases}" },
    };

    /// <summary>When the card's own <c>default</c> measure expands, a denied field inside that expansion may be
    /// dropped from the card (nothing else may expand it). Deliberately limited to the default-only-field
    /// precedent (item.* purchase/sale) so a future customer default measure cannot silently inherit it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> DefaultCardFields = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["item"] = new[] { "saleRate", "stock", "gstRate", "mrp", "reorderLevel", "purchaseRate", "lastPurchase", "lastSale" },
        ["party"] = new[] { "phone", "city", "gstin", "creditDays", "balance", "openBills", "lastBill" },
    };

    /// <summary>DocumentService's query flags: which the planner may filter by, and which module grants the kind.</summary>
    private static readonly IReadOnlyDictionary<string, string> DocumentKindModule = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["sales"] = Sales, ["salesReturn"] = Sales, ["salesOrder"] = Sales, ["quotation"] = Sales,
        ["purchase"] = Purchases, ["purchaseReturn"] = Purchases, ["purchaseOrder"] = Purchases,
        ["receipt"] = Vouchers, ["payment"] = Vouchers, ["expense"] = Vouchers, ["journal"] = Vouchers,
    };

    /// <param name="canView">Answers "does this user's auth menu grant moduleKey" — the CanViewModule seam.</param>
    public static bool FieldVisible(string dataset, string field, Func<string, bool> canView) =>
        !FieldNeeds.TryGetValue(dataset + "." + field, out var need) || need.All(e => e.Split('|').Any(canView));

    /// <summary>
    /// May this user's grounding resolve an entity of <paramref name="kind"/>? Any module that backs a read the
    /// resolver performs; <c>Document</c> needs at least one readable document kind.
    /// </summary>
    public static bool CanResolve(AskEntityKind kind, Func<string, bool> canView) => kind switch
    {
        AskEntityKind.Customer => canView(Parties) || canView(Sales),
        AskEntityKind.Supplier => canView(Parties) || canView(Purchases),
        AskEntityKind.Party => canView(Parties) || canView(Sales) || canView(Purchases),
        AskEntityKind.Item or AskEntityKind.Category or AskEntityKind.Batch => canView(Items) || canView(Sales) || canView(Purchases),
        AskEntityKind.User => canView(Users),
        AskEntityKind.ExpenseHead or AskEntityKind.Account => canView(Vouchers) || canView(Ledgers),
        AskEntityKind.Ledger => canView(Ledgers),
        AskEntityKind.Document => DocumentKindModule.Values.Distinct().Any(canView),
        _ => false,
    };

    /// <summary>
    /// Per-user row scope for a dataset, taken verbatim from the caller's own grants — never the model's.
    /// Only <c>documents</c> is scoped (tenant docs span modules), so a granted subset becomes
    /// <c>kind in [...]</c> hard rows.
    /// </summary>
    public static (string Field, IReadOnlySet<string> Kinds)? RowRestriction(string dataset, Func<string, bool> canView) =>
        dataset == "documents"
            ? ("kind", DocumentKindModule.Where(k => canView(k.Value)).Select(k => k.Key).ToHashSet(StringComparer.Ordinal))
            : null;

    /// <summary>May the step override <c>DocumentKind</c> to this kind in this user's context?</summary>
    public static bool CanSeeDocumentKind(string kind, Func<string, bool> canView) =>
        DocumentKindModule.TryGetValue(kind, out var module) && canView(module);

    /// <summary>
    /// Returns one permission per step, in plan order, plus whether the compose may run. A FromStep
    /// reference only counts as blocked if the referenced step appears earlier in the plan, so
    /// steps must come in dependency order.
    /// </summary>
    public static AskPlanPermission Check(AskPlan plan, Func<string, bool> canView)
    {
        // The compose check looks results up by StepId with SingleOrDefault, which throws if two
        // steps share an id.
        var results = new List<AskStepPermission>();
        // This holds the ids of Denied and NotRunDependsOnDenied steps, so blocking spreads along
        // the chain. For example, if A is denied, B filters FromStep A and C filters FromStep B,
        // then both B and C become NotRunDependsOnDenied.
        var blocked = new HashSet<string>(StringComparer.Ordinal);

        // When Steps is null the results list is empty. Any compose that names step ids then finds
        // no match and is refused.
        foreach (var step in plan.Steps ?? Array.Empty<AskStep>())
        {
            // This list holds ungranted module keys, kept as written including "A|B" alternatives.
            // Any entry here makes the step Denied.
            var missing = new List<string>();

            // The "documents" dataset has no needs, so it never fails at this point; its gating
            // comes from kind filters and RowRestriction. An unmapped dataset records a text
            // reason, which denies the step.
            if (DatasetNeeds.TryGetValue(step.Dataset, out var needs))
                foreach (var need in needs)
                    AddMissing(need);
            else
                missing.Add("unknown dataset"); // the resolver reaches a handler for EVERY DatasetName — an unmapped one is a bug

            // Per-field gates. When the card's own default bundle is in play (DefaultCardFields above), a
            // denied field INSIDE that bundle may be dropped rather than blocking the step.
            var defaultBundle = step.Measures.Contains("default") && DefaultCardFields.ContainsKey(step.Dataset);
            // Explicit measures other than "default" are combined with the card's bundle when
            // "default" is requested on item or party. Distinct makes a field count once. For
            // example, item with ["default", "purchaseRate"] gives the eight bundle fields.
            var droppable = step.Measures.Where(m => m != "default").Concat(defaultBundle ? DefaultCardFields[step.Dataset] : Array.Empty<string>())
                                .Distinct().ToList();
            // These are the fields to strip, using the same test as FieldVisible. For example,
            // party.balance needs "SalesInvoice|PurchaseInvoice", so a user who holds only
            // PurchaseInvoice keeps it, and a user who holds neither loses it.
            var drop = new List<string>();
            foreach (var m in droppable)
                if (FieldNeeds.TryGetValue(step.Dataset + "." + m, out var need) && !need.All(e => e.Split('|').Any(canView)))
                    drop.Add(m);

            // Sorting, grouping and filtering read the same fields; a denied one blocks the step.
            var mentioned = (step.GroupBy ?? Array.Empty<string>())
                .Concat((step.Filters ?? Array.Empty<AskFilter>()).Select(f => f.Field))
                .Concat(step.Sort is null ? Array.Empty<string>() : new[] { step.Sort.By });
            // Unlike measures, a gated field used in group-by, a filter or a sort is never
            // dropped. It goes into missing and denies the step. For example, sales grouped by
            // createdBy without Users is denied.
            foreach (var m in mentioned)
                if (FieldNeeds.TryGetValue(step.Dataset + "." + m, out var need))
                    foreach (var n in need)
                        AddMissing(n);

            // These gates depend on the filter's value, not its field name. Any direction other
            // than "payable" gates SalesInvoice.
            foreach (var f in step.Filters ?? Array.Empty<AskFilter>())
            {
                // A direction filter reads that side of the outstanding ledger: gate its invoice module.
                if (step.Dataset == "outstanding" && f.Field == "direction" && f.Value is { } dv)
                    AddMissing(dv.GetString() == "payable" ? Purchases : Sales);
                // A known document kind gates its module. A kind that is not in the table adds
                // nothing here.
                if (step.Dataset == "documents" && f.Field == "kind" && f.Value is { } kv
                    && DocumentKindModule.TryGetValue(kv.GetString() ?? "", out var docModule))
                    AddMissing(docModule);
            }

            // An incoherent referencing step never renders — fail it with the dependency it lost rather than
            // left unevaluated, matching the plan-level rule.
            var refsBlocked = (step.Filters ?? Array.Empty<AskFilter>()).Any(f => f.FromStep is { } r && blocked.Contains(r));

            // Missing modules outrank a blocked reference, which in turn outranks dropped fields.
            // For example, salesLines asking only for estimatedGrossProfit without AccountsReports
            // has drop equal to droppable, both of size one, so it is Denied. Adding a permitted
            // measure makes it AllowedWithRestrictions. Item and party cards are never denied for
            // dropped fields alone.
            AskStepAccess access;
            // Denied wins even if a referenced step is also blocked, so the step reports its own
            // missing modules.
            if (missing.Count > 0)
                access = AskStepAccess.Denied;
            else if (refsBlocked)
                access = AskStepAccess.NotRunDependsOnDenied;
            else if (drop.Count > 0)
                // Only a step whose every named measure is denied — outside the default card bundle and the
                // item/party cards — is denied outright; otherwise the denied fields are dropped.
                access = drop.Count == droppable.Count && droppable.Count > 0 && !defaultBundle &&
                         step.Dataset is not ("item" or "party")
                    ? AskStepAccess.Denied : AskStepAccess.AllowedWithRestrictions;
            else
                access = AskStepAccess.Allowed;

            // AllowedWithRestrictions is not added to blocked, so steps that reference it still
            // run. It does, however, stop the compose.
            if (access is AskStepAccess.Denied or AskStepAccess.NotRunDependsOnDenied)
                blocked.Add(step.Id);
            // Each iteration creates new missing and drop lists, so a step's reasons never leak
            // into the next step.
            results.Add(new AskStepPermission(step.Id, access, missing, drop));

            // This local function captures the current step's missing list. It records the unsplit
            // key, so the caller sees every alternative that was lacking.
            void AddMissing(string modules)
            {
                // Splitting a plain key yields just that key. For "SalesInvoice|PurchaseInvoice",
                // granting either module is enough.
                if (!modules.Split('|').Any(canView))
                    missing.Add(modules);
            }
        }

        // Compose runs only when every step it combines is fully allowed.
        var composeAllowed = plan.Compose is null || plan.Compose.Of.All(id =>
            results.SingleOrDefault(r => r.StepId == id) is { Access: AskStepAccess.Allowed });
        // With no compose, composeAllowed is true. Otherwise every id in Of must match a step
        // whose access is exactly Allowed. For example, Of ["a", "b"] where b is
        // AllowedWithRestrictions, or where b is not in the plan, gives false.
        return new AskPlanPermission(results, composeAllowed);
    }
}
