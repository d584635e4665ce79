/*
 * Turns a finished answer into the context for the next question, rewrites one step's filters
 * after the user picks between ambiguous names, and builds drill-downs from a clicked key. Context
 * is a map of named handles such as "ctx.party.1", each holding display names and optional keys
 * for one entity kind. Filters point at a handle through ContextRef rather than holding the values
 * themselves. Every method copies the incoming handles into a new dictionary and returns that copy
 * with its changes, so the caller's context is never altered.
 */
using System.Globalization;
using System.Text.Json;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// The follow-up turns of the Ask surface: the context one turn hands to the next, a picked
/// entity replacing an ambiguous mention, and the drill-downs. Nothing here reads the database.
/// </summary>
public static class AskFollowUps
{
    /// <summary>
    /// The browsing handle kind behind a dimension or entity-kind name; null for anything that
    /// is not a browsable entity.
    /// </summary>
    public static string? HandleKind(string field) => field switch
    {
        "party" or "customer" or "supplier" => "party",
        "item" => "item",
        "user" or "createdBy" => "user",
        "category" => "category",
        "expenseHead" => "expenseHead",
        "account" => "account",
        "batch" => "batch",
        _ => null,
    };

    /// <summary>
    /// Maps a resolution's entity kind to the same handle names as the string overload, so Pick can
    /// compare a choice's kind with a filter field's kind.
    /// </summary>
    private static string? HandleKind(AskEntityKind kind) => kind switch
    {
        AskEntityKind.Party or AskEntityKind.Customer or AskEntityKind.Supplier => "party",
        AskEntityKind.Item => "item",
        AskEntityKind.User => "user",
        AskEntityKind.Category => "category",
        AskEntityKind.ExpenseHead => "expenseHead",
        AskEntityKind.Account => "account",
        AskEntityKind.Batch => "batch",
        _ => null,
    };

    /// <summary>
    /// The context a turn hands to the next one. Every single-value equality filter makes a
    /// handle; a single-group turn with a single row makes one more. A turn grouped by item also
    /// writes the items handle, whatever the number of rows.
    /// </summary>
    public static AskContext ContextFrom(AskRunResult run, AskContext? context)
    {
        // A null context starts from no handles. Any key containing ".pick" anywhere is dropped
        // and every other handle is kept.
        var handles = (context?.Handles ?? AskContext.Empty.Handles)
            .Where(h => !h.Key.Contains(".pick", StringComparison.Ordinal)) // a pick replaces a narrowing — it never carries one over
            .ToDictionary(h => h.Key, h => h.Value, StringComparer.Ordinal);
        // Steps are read in order and write to shared keys, so when two answered steps both narrow
        // a party, the later one owns "ctx.party.1".
        foreach (var step in run.Steps.Where(s => s.Status == AskStepStatus.Ok))
        {
            foreach (var f in step.Filters ?? [])
            {
                // Only single-value equality makes a handle. For example, eq on "customer" with
                // one label writes "ctx.party.1". An "in" filter, or an eq with two labels, writes
                // nothing.
                if (f.Op == "eq" && f.Labels.Count == 1)
                {
                    var kind = HandleKind(f.Field);
                    if (kind != null) handles["ctx." + kind + ".1"] = new AskContextHandle(kind, f.Labels, f.Keys);
                }
            }

            // Only a turn grouped by exactly one dimension with at least one row can add handles.
            // An empty result leaves the filter handles as they are.
            if (step.GroupBy is { Count: 1 } groups && step.Rows is { Count: > 0 } rows)
            {
                var group = groups[0];
                var kind = HandleKind(group);
                if (kind != null)
                {
                    // A row without a label for the group shows its raw key instead. Every row
                    // must carry a key for the group, because the indexer throws when it is
                    // absent.
                    var names = rows.Select(r => r.Labels.GetValueOrDefault(group) ?? r.Keys[group]).ToList();
                    var keys = rows.Select(r => r.Keys[group]).ToList();
                    // A single row replaces any handle of the same kind written from this step's
                    // filters just above.
                    if (rows.Count == 1) handles["ctx." + kind + ".1"] = new AskContextHandle(kind, names, keys);
                    // Holds every row, so a three-row item breakdown gives "ctx.items.1" three
                    // names and three keys.
                    if (kind == "item") handles["ctx.items.1"] = new AskContextHandle("items", names, keys);
                }
            }
        }
        return new AskContext(handles);
    }

    /// <summary>
    /// Applies the user's pick for an ambiguous mention: in the given step, a filter of the
    /// picked kind whose shown text equals the mention gets the picked entity instead — its NAME
    /// as the shown text and, when it has one, its id as the matched key. The result is kept
    /// under a new pick handle that the filter then refers to. Null when nothing in the step
    /// carried the mention (the caller asks again).
    /// </summary>
    public static (AskInterpretation Interpretation, AskContext Context)? Pick(
        AskInterpretation interpretation, AskContext context, string stepId, AskEntityResolution choice, AskEntityCandidate picked)
    {
        // A kind with no handle name gives the same null as an unmatched mention.
        var kind = HandleKind(choice.Kind);
        if (kind == null) return null;
        var handles = (context?.Handles ?? AskContext.Empty.Handles)
            .ToDictionary(h => h.Key, h => h.Value, StringComparer.Ordinal);
        var replaced = false;
        var plan = interpretation.Plan;
        // Only the step whose id matches is rebuilt. Every other step passes through unchanged.
        var steps = (plan.Steps ?? [])
            .Select(s => s.Id != stepId ? s : s with
            {
                Filters = (s.Filters ?? [])
                    .Select(filter =>
                    {
                        // The texts the question SHOWS and the texts the filter MATCHES — for
                        // a by-keys filter they are different columns, and the picked name must
                        // land in the right one.
                        List<string> shown, matched;
                        // A filter that refers to a known handle takes its texts from that handle.
                        // When the handle has no keys, matched becomes a list of nulls the same
                        // length as the names.
                        if (filter.ContextRef != null && handles.TryGetValue(filter.ContextRef, out var handle))
                        {
                            shown = handle.DisplayNames.ToList();
                            matched = (handle.Keys ?? handle.DisplayNames.Select(_ => (string?)null)).ToList()!;
                        }
                        else
                        {
                            // With no usable handle, the filter's own texts serve as the shown
                            // names and nothing is matched by key.
                            var text = Texts(filter);
                            shown = text;
                            matched = text.Select(_ => (string?)null).ToList()!;
                        }
                        // The comparison is exact and ordinal, and only the first equal name is
                        // replaced. A filter whose field maps to a different kind is left
                        // untouched even when its text matches.
                        var index = shown.FindIndex(n => string.Equals(n, choice.Mention, StringComparison.Ordinal));
                        if (index < 0 || HandleKind(filter.Field) != kind) return filter;
                        shown[index] = picked.Name;
                        // An id of zero or less leaves the key null, so that entry falls back to
                        // matching by name.
                        matched[index] = picked.Id > 0 ? picked.Id.ToString(CultureInfo.InvariantCulture) : null!;
                        // Numbered from the current handle count. With four handles the key is
                        // "ctx.party.pick5", and each replacement adds a handle, so a second
                        // filter in the same step gets the next number.
                        var key = "ctx." + kind + ".pick" + (handles.Count + 1);
                        handles[key] = new AskContextHandle(kind, shown, matched);
                        replaced = true;
                        // eq/in/ne keep their op; anything else narrows by equality
                        return new AskFilter(
                            filter.Field,
                            filter.Op is "eq" or "in" or "ne" ? filter.Op : "eq",
                            ContextRef: key);
                    })
                    .ToList(),
            })
            .ToList();
        // Returns null when no filter in the step carried the mention, which lets the caller ask
        // again.
        if (!replaced) return null;
        return (interpretation with { Plan = plan with { Steps = steps } }, new AskContext(handles));
    }

    /// <summary>
    /// The mention wins over the list of values, and the list wins over a single string value.
    /// Anything else gives an empty list. For example, the mention "A | B|" gives ["A", "B"].
    /// </summary>
    private static List<string> Texts(AskFilter filter) =>
        filter.Mention != null
            ? filter.Mention.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            : filter.Values != null
                ? filter.Values.ToList()
                : filter.Value is { ValueKind: JsonValueKind.String } v ? [v.GetString()!] : [];

    /// <summary>
    /// The drill-down card for a party or an item: writes a one-unit context for it and returns
    /// the interpretation that narrows its own dataset by that context. Null for any other kind.
    /// </summary>
    public static (AskInterpretation Interpretation, AskContext Context)? Card(AskDrill drill, AskContext? context)
    {
        // Only party and item drills get a card.
        if (drill.Kind is not ("party" or "item")) return null;
        var handles = (context?.Handles ?? AskContext.Empty.Handles)
            .ToDictionary(h => h.Key, h => h.Value, StringComparer.Ordinal);
        // Overwrites any handle already kept under this key, so the card always narrows to the
        // clicked entity.
        var contextRef = "ctx." + drill.Kind + ".1";
        handles[contextRef] = new AskContextHandle(drill.Kind, [drill.Label], [drill.Key]);
        // A single step over the drill kind's own dataset, with an equality filter on the handle
        // just written.
        var plan = new AskPlan(1, "entity", [new AskStep("s1", drill.Kind, ["default"],
            Filters: [new AskFilter(drill.Kind, "eq", ContextRef: contextRef)])]);
        return (new AskInterpretation(plan, RouteConfidence.Confident, [], Source: "rules"), new AskContext(handles));
    }

    /// <summary>
    /// These sets are consulted only when a bare "b" section has to be placed on the sales or
    /// purchase side.
    /// </summary>
    private static readonly HashSet<string> SalesSide = new(StringComparer.Ordinal)
        { "sales", "salesLines", "salesReturns", "receipts" };
    private static readonly HashSet<string> PurchaseSide = new(StringComparer.Ordinal)
        { "purchases", "purchaseLines", "purchaseReturns", "payments" };

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators. "12" passes, while "+12", "0" and
    /// "-3" fail.
    /// </summary>
    internal static bool IsPositiveId(string s) =>
        int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0;

    /// <summary>
    /// A drill key becomes a drill target. A party or item dimension with an id key addresses
    /// that party or item. A "section:id" key under the document dimension addresses a document,
    /// its kind read from the section — a bare "b" section takes its side from the dataset.
    /// Everything else is null.
    /// </summary>
    public static AskDrill? For(string dataset, string dimension, string key, string label)
    {
        static bool IsId(string s) => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0;
        // For example, dimension "customer" with key "42" gives a party drill that has no document
        // kind.
        if (HandleKind(dimension) is "party" or "item" && IsId(key))
            return new AskDrill(HandleKind(dimension)!, key, label, null);
        // The colon must come after at least one character. "sb:17" splits into section "sb" and
        // id "17", while ":17" gives null.
        var colon = key.IndexOf(':');
        if (dimension != "document" || colon <= 0) return null;
        var section = key[..colon];
        var docKey = key[(colon + 1)..];
        if (!IsId(docKey)) return null;
        // A bare "b" under dataset "receipts" becomes a sales invoice. Under a dataset in neither
        // set it stays null, and so does any unknown section.
        DocumentKind? kind = section switch
        {
            "sb" => DocumentKind.SalesInvoice,
            "pb" => DocumentKind.PurchaseInvoice,
            "po" => DocumentKind.PurchaseOrder,
            "b" => SalesSide.Contains(dataset) ? DocumentKind.SalesInvoice
                 : PurchaseSide.Contains(dataset) ? DocumentKind.PurchaseInvoice : null,
            _ => null,
        };
        return kind is { } k ? new AskDrill("document", docKey, label, k) : null;
    }
}
