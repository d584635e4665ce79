/*
 * Turns one typed question into an AskInterpretation using fixed word rules. A Question reads the
 * words once, and Decide runs an ordered chain of refusals, clarifications, follow-ups, lookups,
 * entity facts and reports; the first rule that returns wins. InterpretOnce wraps that chain with
 * length and script checks, plan validation and number grounding. It lowers confidence whenever a
 * word, name or figure is left unaccounted for. When the chain asks which meaning was intended,
 * Interpret rewords each candidate meaning into a fresh question, interprets it again, and offers
 * it as a choice only if it comes back confident and distinct.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.Ask;

public static partial class RulesInterpreter
{
    // A chosen reading is a rewording of the question, never a recipe.
    static readonly IReadOnlyDictionary<string, (string, string)[]> ClarifyAnswers =
        new Dictionary<string, (string, string)[]>(StringComparer.Ordinal)
        {
            // Each key is a clarify code that the rules can return, and each pair is the label
            // shown plus the text that stands in for the question. A plain text becomes the whole
            // new question, with {top} filled in and the original names and period appended by
            // Interpret. A {rewrite:…} text swaps only the credit word inside the original
            // question, and {rewrite-undated:…} swaps it and also strips the period words. Clarify
            // codes with no entry here, such as which_document and which_party, are returned by
            // Interpret unchanged.
            ["outstanding_direction"] = new[]
            {
                ("Customers owe me", "customer outstanding"),
                ("I owe suppliers", "supplier outstanding"),
            },
            ["credit_or_unpaid"] = new[]
            {
                ("Bills sold on credit", "{rewrite:credit sale}"),
                ("Bills still unpaid", "{rewrite:udhar baki}"),
            },
            ["credit_or_unpaid_dated"] = new[]
            {
                ("Bills sold on credit", "{rewrite:credit sale}"),
                ("All bills still unpaid today", "{rewrite-undated:udhar baki}"),
            },
            ["money_in_vs_sales"] = new[]
            {
                ("Money received", "collection"),
                ("Sales billed", "sales"),
            },
            ["profit_meaning"] = new[]
            {
                ("Gross profit on items sold (estimated)", "gross profit"),
                ("Net profit after expenses", "net profit"),
            },
            ["gst_period"] = new[]
            {
                ("This month", "gst kitna bharna hai this month"),
                ("Last month", "gst kitna bharna hai last month"),
            },
            ["which_report"] = new[]
            {
                ("Sales", "sales"), ("Purchases", "purchases"), ("Expenses", "expenses"),
                ("Customers owe me", "customer outstanding"),
                ("I owe suppliers", "supplier outstanding"),
                ("Stock value", "stock value"),
            },
            ["which_ranking"] = new[]
            {
                ("Customers", "{top} customers"),
                ("Items", "{top} items"),
                ("Suppliers", "{top} suppliers"),
            },
        };

    /// <summary>
    /// Matches udhar, udhaar or udhari as a whole word, with no letter touching either side, so
    /// part of a longer word is never rewritten. It runs on the question as typed rather than on
    /// the normalised words, so the rest of the wording survives the swap.
    /// </summary>
    static readonly Regex CreditWord = new(@"(?<!\p{L})(udhaa?r|udhari)(?!\p{L})",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Public entry point; without previous and context no follow-up reading can take place. Every
    /// choice is built by calling InterpretOnce again with the same previous plan, context and
    /// date. A choice's plan is therefore exactly what the person would get by typing the reworded
    /// question.
    /// </summary>
    public static AskInterpretation Interpret(
        string question, AskVocabulary vocabulary, DateTime today,
        AskPlan? previous = null, AskContext? context = null)
    {
        var interpretation = InterpretOnce(question, vocabulary, today, previous, context);

        // A question that means two equally reasonable things offers both and does not choose.
        if (interpretation.Plan.Outcome == "clarify" &&
            ClarifyAnswers.TryGetValue(interpretation.Plan.Clarify!.Code, out var readings))
        {
            // A second Question is read from the question only to recover the ranking size, the
            // names and the period words; it is a separate instance, so its Has calls leave the
            // reading inside InterpretOnce alone.
            var q = new Question(question, vocabulary, today.Date);
            // A number after "top" is carried into the rewording: "top 5 this month" answered with
            // "Customers" becomes "top 5 customers this month". Without a number only "top" is
            // kept, which the sales and item rankings read as a limit of ten.
            var top = q.NumberAfter("top") is { } number ? $"top {number}" : "top";
            // Names are appended before the period words, so a plain reading keeps the question's
            // scope. With one named customer and "last month", the "Sales" reading becomes
            // "sales", then the customer as typed, then "last month". Empty pieces are skipped.
            var period = string.Join(' ', q.NamedTexts
                .Append(q.PeriodText).Where(x => x.Length > 0));
            var choices = new List<AskChoice>();
            foreach (var (display, subject) in readings)
            {
                string rewritten;
                // subject[9..^1] cuts the nine characters of "{rewrite:" and the closing brace,
                // leaving for example "credit sale". So "udhar bills this month" becomes "credit
                // sale bills this month".
                if (subject.StartsWith("{rewrite:", StringComparison.Ordinal))
                    // Same question, same period — only the word that was in doubt is replaced.
                    rewritten = CreditWord.Replace(question, subject[9..^1]);
                else if (subject.StartsWith("{rewrite-undated:", StringComparison.Ordinal))
                    // The undated reading drops the question's period words.
                    rewritten = WithoutPeriod(CreditWord.Replace(question, subject["{rewrite-undated:".Length..^1]), q.PeriodText);
                else
                    rewritten = (subject
                        .Replace("{top}", top) + " " + period).Trim();
                // The reworded question goes through all of InterpretOnce, validation and number
                // grounding included, so a reading that leaves doubt comes back statistical.
                var answered = InterpretOnce(rewritten, vocabulary, today, previous, context);
                // A reading is kept only when it is confident, is a report or entity plan, and
                // AskPlanGrading.Differences finds at least one difference from every plan already
                // kept. Two readings that land on the same plan yield one choice, and a reading
                // that itself clarifies or is refused is dropped.
                if (answered.Confidence == RouteConfidence.Confident &&
                    answered.Plan.Outcome is "report" or "entity" &&
                    choices.All(c => AskPlanGrading.Differences(c.Plan, answered.Plan).Count > 0))
                    choices.Add(new AskChoice(display, answered.Plan));
            }

            // A credit doubt is offered only when every reading can be answered.
            if (interpretation.Plan.Clarify!.Code is "credit_or_unpaid" or "credit_or_unpaid_dated"
                && choices.Count < readings.Length)
                choices.Clear();
            // The clarify plan itself is returned, with the surviving readings in Choices; the
            // list is empty when none survived.
            return interpretation with { Choices = choices };
        }

        // Any other outcome, and a clarify code with no readings, is returned exactly as
        // InterpretOnce produced it.
        return interpretation;
    }

    /// <summary>
    /// One full pass without choices: it refuses what cannot be read, decides a plan, then gathers
    /// every reason for doubt into Unhandled. Decide's leftover words come first, then validator
    /// error codes, unresolved qualifiers, names that no filter mentions, and ungrounded numbers.
    /// Duplicates are removed, keeping first-seen order.
    /// </summary>
    static AskInterpretation InterpretOnce(
        string question, AskVocabulary vocabulary, DateTime today,
        AskPlan? previous, AskContext? context)
    {
        // A null question is read as empty. An empty or whitespace question becomes a confident
        // "none" plan with nothing unhandled, before any Question is built.
        var text = question ?? "";
        if (string.IsNullOrWhiteSpace(text))
            return Done(new AskPlan(1, "none"), []);

        // Overlong questions are refused before any reading.
        if (text.Length > 500)
            return Unsupported("too_long");

        // Devanagari script is not read by these rules.
        if (AskMeltedexRouter.ContainsDevanagari(text))
            return Unsupported("unsupported_script");

        // today is cut to its date, so the time of day never reaches period reading.
        var q = new Question(text, vocabulary, today.Date);
        // Decide's own Unhandled holds the question's leftover words from UseAll, or nothing for
        // refusals and clarifications.
        var decided = Decide(q, previous, context);

        // A plan the validator rejects is not handed back as confident.
        var validation = AskPlanValidator.Validate(decided.Plan, text, context);
        // Mentions are collected from every filter of every step. A mention may hold several names
        // joined by "|", which is why each is split before it is compared with the names the
        // question contained.
        var mentions = decided.Plan.Steps?
            .SelectMany(s => s.Filters ?? [])
            .Select(f => f.Mention ?? "")
            .ToList() ?? [];

        // Names we never looked up would otherwise leave a bare "xyz" operand behind.
        IEnumerable<string> unresolved = decided.Plan.Steps is { Count: > 0 }
            ? q.NamedTexts.Where(n => !mentions.Any(m => m.Split('|').Any(x =>
                AskPlanGrading.Text(x) == AskPlanGrading.Text(n)))).Select(n => "name:" + n)
            : [];

        // Every reason the plan falls short is reported once, including figures no step uses.
        var unhandled = decided.Unhandled
            .Concat(validation.Errors.Select(e => e.Code))
            .Concat(validation.UnresolvedQualifiers ?? [])
            .Concat(unresolved)
            .Concat(AskNumberGrounding.Ungrounded(decided.Plan, text, previous).Select(e => e.Code))
            .Concat(UnusedFigures(q, decided.Plan))
            .Distinct().ToList();

        // Only Unhandled and Confidence are replaced; everything else stays as Decide built it.
        return decided with
        {
            Unhandled = unhandled,
            // Whatever had doubt left in it is not confident, whatever the planner says.
            Confidence = unhandled.Count == 0 ? decided.Confidence : RouteConfidence.Statistical,
        };
    }

    // Order is significance, and each test asks one question: do I have a confident answer?
    static AskInterpretation Decide(Question q, AskPlan? previous, AskContext? context)
    {
        // Raw SQL, writes and forecasts are refused before any reading.
        if (System.Text.RegularExpressions.Regex.IsMatch(q.Raw.ToLowerInvariant(), @"^\s*(select|insert|update|delete|drop|alter|truncate)\b.*\b(from|into|table|set)\b"))
            return Unsupported("raw_query", q);
        // Order matters twice here. The first rule to return wins, and every Has call along the
        // way marks its matched words as understood even when the rule then declines, which
        // changes what UseAll later reports. Write actions are tested after raw queries and before
        // explanations, so "delete expenses" is refused rather than explained.
        if (IsWriteAction(q)) return Unsupported("write_action", q);
        // Explanations come before guidance, so "kaise" beside a number is an explanation rather
        // than a how-to question.
        if (IsExplain(q) is { } explanation) return explanation;

        // Guidance is a plan with no steps, plus the leftover words. "what is gst" is guidance.
        // "what is sales this month" is not, because it names a period and a dataset and has no
        // how-to words.
        if (IsGuidance(q)) return Done(new AskPlan(1, "guidance"), q.UseAll());
        // Future words such as "next month" or "hoga" refuse the question as a forecast, even when
        // it also names a dataset.
        if (q.Has("next month", "agle mahine", "agla mahina", "next year", "agle saal",
                  "forecast", "predict", "hogi", "hoga", "will be"))
            return Unsupported("forecast", q);
        if (q.Has("dusri firm", "doosri firm", "other firm", "another firm",
                  "other company", "another company", "dusri company"))
            return Unsupported("other_firm", q);
        // Stock by location and visitor counts are refused as not stored, whatever else the
        // question asks.
        if (q.Has("godown", "warehouse", "godam", "footfall", "visitors",
                  "customer aaye", "customers aaye", "log aaye", "grahak aaye", "kitne log"))
            return Unsupported("not_stored", q);

        // A day the calendar rejects, such as "31 february", or a range whose start is after its
        // end becomes a clarify plan carrying the error code. ClarifyAnswers has no entry for
        // these codes, so no choices are built.
        if (q.Period.Error is { } periodError) return Clarify(periodError, q);

        // A short question that refers back continues the previous plan.
        if (previous is not null && context is not null && q.Refers &&
            FollowUp(q, previous, context) is { } followUp)
            return followUp;

        // A credit bill asked without naming money owed carries two readings.
        if (q.DocumentNumbers.Count == 0 && CreditOrUnpaid(q, previous))
            return Clarify(q.PeriodText.Length == 0 && q.Period.Token is null
                               ? "credit_or_unpaid"
                               : "credit_or_unpaid_dated", q);

        // Lookup comes before Clarification, so a question with a document number is answered even
        // when it also holds a doubtful word such as "baki".
        if (Lookup(q) is { } lookup) return lookup;
        // Clarification comes before Entity and Report, so a bare "profit" or "kitna baki hai"
        // asks which meaning instead of taking one.
        if (Clarification(q, previous) is { } doubt) return doubt;
        // Entity answers one named thing and steps aside for anything that reads as a flow or a
        // listing, leaving it to Report.
        if (Entity(q) is { } single) return single;
        if (Report(q) is { } report) return report;
        // Reached only when no report or entity understood the words.
        if (FollowUp(q, previous, context) is { } resumed) return resumed;
        // A period or a ranking word with nothing else answered asks which report or which
        // ranking. ClarifyAnswers turns that into one reading per report kind.
        if (q.Period.Token is not null || q.Has("top"))
            return Clarify(q.Has("top") ? "which_ranking" : "which_report", q);

        // Words with no topic at all are out of scope, not a report we failed to name.
        if (!q.HasTopic && q.UseAll() is { Count: > 0 } request)
            return Done(new AskPlan(1, "unsupported", null, null, null, new AskCode("out_of_scope")), request);
        // Reached when a topic word is present but no rule used it, or when no word was left over;
        // both ask which report.
        return Clarify("which_report", q);
    }

    /// <summary>
    /// The figures the question states that no step of the plan uses, as typed. A figure counts as
    /// used when a step carries it, or a multiple the question may state it with ("5 lakh"), in a
    /// filter, its period or its limit; digits inside a document number are the number's own.
    /// </summary>
    static IEnumerable<string> UnusedFigures(Question q, AskPlan plan)
    {
        if (plan.Steps is not { Count: > 0 } steps) return [];
        var used = new HashSet<decimal>();
        foreach (var step in steps)
        {
            if (step.Limit is { } limit) used.Add(limit);
            if (step.Period is { } p)
            {
                foreach (var n in new[] { p.N, p.Day, p.Month, p.Year }) if (n is { } v) used.Add(v);
                foreach (var date in new[] { p.From, p.To })
                    if (DateTime.TryParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var d))
                        used.UnionWith([d.Year, d.Month, d.Day]);
            }
            foreach (var f in step.Filters ?? [])
            {
                if (f.Value is { ValueKind: JsonValueKind.Number } number) used.Add(number.GetDecimal());
                foreach (var text in (f.Values ?? []).Append(f.Mention ?? ""))
                    used.UnionWith(AskNumberGrounding.NumbersIn(text));
            }
        }
        decimal[] multipliers = [1m, 100m, 1_000m, 100_000m, 10_000_000m];
        return q.Words
            .Where(w => decimal.TryParse(w, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n)
                && !multipliers.Any(m => used.Contains(n * m))
                && !q.DocumentNumbers.Any(d => d.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Distinct();
    }

    static bool IsWriteAction(Question q) =>
        q.Has("kar do", "kardo", "kar dijiye", "karo do",
              "send", "bhejo", "bhej do", "delete", "remove", "hata do", "mita do") ||
        Regex.IsMatch(q.Text, @"^\s*(cancel|add|update|change|edit|create|post|file)\b") ||
        (q.Has("add") && q.Has("to stock", "stock mein", "in stock"));

    // A how-to question about using the program, unless it asks a number.
    // "What is" with a period and a dataset asks for figures, not guidance.
    static bool IsGuidance(Question q) =>
        (!q.Has("what is", "what are", "kya hai") || q.PeriodText.Length == 0 || q.DatasetWordCount == 0 ||
         q.Has("how to", "how do i", "how can i", "how do we", "kaise")) &&
        (q.Has("how to", "how do i", "how can i", "how do we",
               "where is", "where do i", "where can i", "can i",
               "what is", "what are", "kya hota", "kya hai", "kya hoti",
               "kaise kare", "kaise karein", "kaise karen", "kaise le", "kaise lagaye",
               "kaise banaye", "kaise dale", "kaise update", "kaise karte", "kaise file",
               "kaise", "kese") &&
         !q.Has("how much", "how many", "kitna", "kitni", "kitne") ||
         Regex.IsMatch(q.Text, @"^\s*open\b.*\bscreen\b"));

    // Drops the period's own words by content rather than by position.
    static string WithoutPeriod(string question, string periodText)
    {
        // Period words are matched without regard to case, and every occurrence is removed
        // wherever it stands. With the period "this month", "udhar baki bills this month" becomes
        // "udhar baki bills".
        var drop = periodText.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Splitting with empty entries removed also collapses runs of spaces in what remains.
        return string.Join(' ', question.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => !drop.Contains(w)));
    }

    /// <summary>
    /// Finds a bill question that uses an udhar word but no sale word, no still-owed word, and
    /// neither lena nor dena. "udhar bills" may mean bills sold on credit or bills still unpaid.
    /// </summary>
    static bool CreditOrUnpaid(Question q, AskPlan? previous)
    {
        var ambiguous = q.Has("udhar", "udhaar", "udhari")
            && q.Has("bill", "bills", "bil", "invoice", "invoices")
            && !q.Has("sale", "sales", "sel", "sold", "becha", "bechi", "bika", "bikri", "sell", "selling")
            && !q.StillOwed
            && !q.Has("lena", "dena");
        // The previous plan settles the doubt: when its first step was over sales or outstanding,
        // the question is read in that frame and no clarification is raised. With no previous plan
        // the pattern cannot match, so the doubt stands.
        return ambiguous && previous?.Steps is not [{ Dataset: "sales" or "outstanding" }, ..];
    }

    /// <summary>
    /// Each test names one common ambiguity and returns its clarify code. The first that applies
    /// wins, and null lets Decide go on to the entity and report rules.
    /// </summary>
    static AskInterpretation? Clarification(Question q, AskPlan? previous)
    {
        var recv = q.Receivable;
        var pay = q.Payable;
        // Dues words with no direction, no named party, no bill-wise listing and no sales or
        // purchase words cannot say who owes whom. "kitna baki hai" asks outstanding_direction,
        // while "customer baki" is already receivable and passes.
        if (q.Has("baki", "bakaya", "udhari", "outstanding", "overdue", "dues", "due") &&
            !recv && !pay && q.Party is null && !q.Has("bill wise") &&
            !q.SalesWords && !q.PurchaseWords)
            return Clarify("outstanding_direction", q);

        // Money coming in, with no payment mode and no customer word, could mean collections or
        // billed sales.
        if (q.Has("paisa aaya", "paise aaye", "money came", "money in", "kitna paisa") &&
            q.ModeWord is null && !q.Has("customer", "grahak"))
            return Clarify("money_in_vs_sales", q);

        // Profit without gross, net, estimated, or a how or why word is doubtful; any number in
        // the question also suppresses the doubt.
        if (q.Has("profit", "munafa", "fayda", "kamai") &&
            !q.Has("gross", "estimated", "net", "shudh", "kaise", "how", "why") && !q.HasNumber)
            return Clarify("profit_meaning", q);

        // GST to pay with no period asks which month; each reading carries its own month words.
        if (q.Has("gst") && q.Has("dena", "pay", "payable", "bharna", "jama") && q.Period.Token is null)
            return Clarify("gst_period", q);

        // A lone "report" or "hisab" asks which report. A lone "bill" asks which document, a code
        // with no readings, so no choices are offered for it.
        if (q.Words.Count == 1 && q.Has("report", "reports", "hisab"))
            return Clarify("which_report", q);
        if (q.Words.Count == 1 && q.Has("bill", "invoice", "bills"))
            return Clarify("which_document", q);
        // A short "top" with no earlier plan asks which ranking; with a previous plan it falls
        // through so that a follow-up can use it.
        if (q.Has("top") && q.Words.Count <= 2 && previous is null)
            return Clarify("which_ranking", q);
        // "Same customer" with no earlier plan asks which party; FollowUp raises the same code
        // when the context remembers no party.
        if (q.Has("same customer", "same party", "usi customer", "wahi customer") && previous is null)
            return Clarify("which_party", q);
        return null;
    }

    // ----- lookup: "bill No 7" -----

    static AskInterpretation? Lookup(Question q)
    {
        // Document numbers found in the raw text win. Otherwise the whole normalised text must be
        // a document word and a number, so "Bill No. 7" reads "bill no 7" and looks up "7", while
        // "bill 7 of last month" does not match here.
        var numbers = q.DocumentNumbers.Count > 0
            ? q.DocumentNumbers
            : System.Text.RegularExpressions.Regex.Match(q.Text, @"^(?:bill|invoice|bill no|bill number|invoice no) (\d{1,8})$") is { Success: true } bare
                ? new List<string> { bare.Groups[1].Value } : new List<string>();
        if (numbers.Count > 0)
        {
            // The words that name the document are understood along with its number.
            q.Has("bill", "bills", "invoice", "invoices", "no", "number");
            // One number filters with eq and several with in over a "|" list, so "INV-12, INV-13"
            // gives in "INV-12|INV-13".
            var f = new AskFilter("number", numbers.Count == 1 ? "eq" : "in", string.Join("|", numbers));
            return Done(Plan("lookup",
            [
                new AskStep("s1", "documents", Measures: ["default"], Filters: [f]),
            ]), q.UseAll());
        }

        // Totals, listings and money still owed are reports, not a lookup of one document.
        var amountContext = q.Has("total", "kitna", "kitni", "kitne", "how much", "how many",
                                  "saare", "sare", "all", "list", "bills", "sab", "summary", "wise") ||
                            q.AmountAbove is not null ||
                            q.Receivable && q.StillOwed;

        // A lookup names a document, or a party together with an amount.
        var documentWords = q.Has("bill", "invoice", "entry", "return", "receipt", "voucher") ||
                            q.Party is not null && q.Amount is not null;
        // Anything that sounds like a total, a listing or money still owed, or that names no
        // document at all, is left to the report rules.
        if (amountContext || !documentWords)
            return null;

        // "return" beside "returns" asks the returns report, not one document.
        if (q.Has("return") && q.Words.Any(w => w == "returns"))
            return null;

        // Without a number, a lookup is described by filters: a document kind chosen from the
        // words, then whatever party, head, item, amount, status and mode the question names.
        var f1 = new List<AskFilter>();
        string? kind = null;
        // Returns and payments depend on whether the first named party is a supplier; with no
        // party, a return is a sales return.
        var supplier = q.Party?.Kind == AskEntityKind.Supplier;
        if (q.Has("return", "wapsi"))
            kind = supplier ? "purchaseReturn" : "salesReturn";
        else if (q.Has("receipt"))
            kind = "receipt";
        else if (q.Has("payment") && supplier)
            kind = "payment";
        else if (q.Has("entry") && q.ExpenseHead is not null)
            kind = "expense";
        else if (q.Has("bill") && supplier && q.Has("aaya", "aayi", "received", "came", "purchase"))
            kind = "purchase";
        else if (q.Has("bill") && (q.Has("last", "latest", "pichla", "akhri", "aakhri") ||
                                    q.Has("cancelled", "cancel") || q.ModeWord is not null ||
                                    (q.Item is not null && q.Party?.Kind == AskEntityKind.Customer)))
            kind = "sales";
        if (kind is not null) f1.Add(V("kind", kind));

        if (q.Party is { } p) f1.Add(new AskFilter("party", "eq", p.Text));
        if (q.ExpenseHead is { } h) f1.Add(new AskFilter("expenseHead", "eq", h.Text));
        if (q.Item is { } i) f1.Add(new AskFilter("item", "eq", i.Text));
        // Amount is the first number of two or more digits that is not part of a date, a limit or
        // a day count, and it is matched for equality.
        if (q.Amount is { } amt) f1.Add(new AskFilter("amount", "eq", amt.Text));
        if (q.Has("cancelled", "cancel")) f1.Add(V("status", "cancelled"));
        if (q.ModeWord is { } mw) f1.Add(new AskFilter("paymentMode", "in", Values: [mw]));
        // With no filter at all there is nothing to look up, and the question goes on to the other
        // rules.
        if (f1.Count == 0) return null;

        // Asking for the last one sorts by date, newest first, and keeps a single document;
        // otherwise no limit is set.
        var last = q.Has("last", "latest", "pichla", "akhri", "aakhri");
        return Done(Plan("lookup",
        [
            new AskStep("s1", "documents", Measures: ["default"], Filters: f1,
                Period: q.Period.AsPeriod(),
                Sort: last ? new AskSort("date", "desc") : null,
                Limit: last ? 1 : null),
        ]), q.UseAll());
    }

    // ----- entity: a stock level, a party balance, a contact -----

    static AskInterpretation? Entity(Question q)
    {
        // An item's last purchase is a fact about the item.
        if (q.Item is { } item1 && q.Party is null &&
            q.Has("last purchase", "aakhri kharid", "last kharid", "last purchase rate"))
            return Done(Plan("entity",
            [
                new AskStep("s1", "item", ["lastPurchase"],
                    Filters: [Mention("item", item1)]),
            ]), q.UseAll());

        // A single named party with owe words, and no bill or listing words, is that party's
        // balance. "<party> se kitna lena hai" gives one party step with the balance measure.
        if (q.Party is { } p0 && q.Item is null && q.Parties.Count == 1 &&
            q.Has("lena", "dena", "owe", "owes", "baki") &&
            !q.Has("bill", "bills", "invoice", "invoices", "list", "which", "kaun"))
            return Done(Plan("entity",
            [
                new AskStep("s1", "party", ["balance"], Filters: [Mention("party", p0)]),
            ]), q.UseAll());

        // Flow words, listing words, rankings and comparisons all mean a report, so Entity returns
        // null and Report takes over.
        if (q.FlowWords || q.Has("list", "saare", "sare", "wise", "khata",
                                 "ledger", "statement", "kis kis", "kisko", "kis ko", "who", "supplies",
                                 "bills", "all bills", "expiry", "expire", "expiring", "batch",
                                 "top", "compare", "vs"))
            return null;

        // An item is a fact about itself only when it is named without a party or a category.
        if (q.Item is { } item && q.Party is null && q.Category is null)
        {
            // The result is discarded. The call only marks these common words as understood, so
            // UseAll does not return them and the answer can stay confident.
            q.Has("stock", "rate", "price", "bacha", "bache", "bachi", "kitna", "hai", "mein", "me", "stock mein");
            // Last purchase wins over GST rate; anything else is the item's default fact.
            var measures =
                q.Has("last purchase", "aakhri kharid", "last kharid")
                    ? new List<string> { "lastPurchase" } :
                q.Has("gst rate", "gst kitna", "tax rate") ? new List<string> { "gstRate" } :
                new List<string> { "default" };
            return Done(Plan("entity",
            [
                new AskStep("s1", "item", measures, Filters: [Mention("item", item)]),
            ]), q.UseAll());
        }
        if (q.Party is { } party && q.Item is null)
        {
            // As above, the call only marks words as understood.
            q.Has("balance", "number", "phone", "kitna", "hai", "baki");
            // A contact word wins over owe words, so "<party> ka number" gives the phone and
            // "<party> kitna baki" gives the balance.
            var measures =
                q.Has("number", "phone", "mobile", "contact") ? new List<string> { "phone" } :
                q.Has("owe", "owes", "dena", "lena", "kitna baki", "how much", "baki") ? new List<string> { "balance" } :
                new List<string> { "default" };
            return Done(Plan("entity",
            [
                new AskStep("s1", "party", measures, Filters: [Mention("party", party)]),
            ]), q.UseAll());
        }
        // Neither a lone item nor a lone party, so later rules decide.
        return null;
    }

    // ----- explanation: "kyun", "breakup" -----

    static AskInterpretation? IsExplain(Question q)
    {
        // Not asking why or for a breakdown, and not "kaise" beside a number: Decide goes on with
        // guidance and the rest.
        if (!(q.Has("why", "kyun", "kyon", "kyu", "breakup", "break up", "explain",
                    "kaise bana", "kaise nikla", "kaise hua", "how come", "kaise aaya") ||
              q.Has("kaise") && q.HasNumber))
            return null;

        return PlanExplanation(q);
    }

    /// <summary>
    /// Picks the one dataset whose detail explains the figure asked about, in a fixed order: GST, a
    /// party's balance, an item's stock, profit, money owed, expenses, then sales. Periods default
    /// to this month. A party statement always covers this financial year, and the stock and
    /// outstanding explanations carry no period.
    /// </summary>
    static AskInterpretation? PlanExplanation(Question q)
    {
        AskStep? step = null;
        if (q.Has("gst"))
            step = new AskStep("s1", "gst", ["outputTax", "itc", "payable"], Period: q.Period.AsPeriod() ?? new AskPeriod("this_month"));
        else if (q.Has("balance") && q.Party is { } party)
            step = new AskStep("s1", "partyStatement", ["default"],
                Filters: [Mention("party", party)], Period: new AskPeriod("this_fy"));
        else if (q.Has("stock") && q.Item is { } item)
            step = new AskStep("s1", "stockMovements", ["default"], Filters: [Mention("item", item)]);
        else if (q.Has("profit", "munafa"))
            step = new AskStep("s1", "salesLines",
                ["estimatedGrossProfit"],
                GroupBy: ["item"],
                Period: q.Period.AsPeriod() ?? new AskPeriod("this_month"));
        else if (q.Receivable || q.Payable)
            step = new AskStep("s1", "outstanding", ["default"],
                GroupBy: ["party", "document"], Filters: [V("direction", q.Receivable ? "receivable" : "payable")]);
        else if (q.ExpenseWords)
            step = new AskStep("s1", "expenses", ["default"],
                GroupBy: ["expenseHead"],
                Period: q.Period.AsPeriod() ?? new AskPeriod("this_month"));
        else if (q.SalesWords)
            step = new AskStep("s1", "sales", [q.Has("net") ? "netAmount" : "default"],
                Period: q.Period.AsPeriod() ?? new AskPeriod("this_month"));

        // With no recognisable topic there is no explanation, and Decide continues, so "why" alone
        // may still end up as a clarification.
        return step is not null ? Done(Plan("explain", step), q.UseAll()) : null;
    }

    // ----- report -----

    static AskInterpretation? Report(Question q)
    {
        // Report tries the multi-step shapes first: datasets side by side, one report over two
        // periods, both kinds of returns, and a ratio. Only then does it build one step with
        // BuildReport, which it may extend with a second step over the first step's results.
        var steps = new List<AskStep>();
        var wanted = new List<string>();
        if (q.SalesWords && !q.ReturnWords) wanted.Add("sales");
        if (q.PurchaseWords && !q.ReturnWords) wanted.Add("purchases");
        // Expenses are wanted when asked alone, or beside sales or purchases only when joined by
        // aur, and or vs.
        if (q.ExpenseWords && !q.SalesWords && !q.PurchaseWords || q.ExpenseWords && q.Has("aur", "and", "vs")) wanted.Add("expenses");
        // Payments count as a dataset only when the first named party is a supplier.
        if (q.Has("payment", "payments", "paid", "pay") && q.Party?.Kind == AskEntityKind.Supplier) wanted.Add("payments");

        // Two datasets joined by "and" or "vs" are answered side by side.
        if (wanted.Count >= 2 && q.Has("aur", "and", "vs", "versus"))
        {
            for (int i = 0; i < wanted.Count; i++)
            {
                var d = wanted[i];
                // Purchases and payments filter on supplier and every other dataset on party,
                // using only the first named party.
                List<AskFilter>? filters = q.Party is { } p
                    ? [Mention(d is "purchases" or "payments" ? "supplier" : "party", p)] : null;
                // Payments use the amount measure. Without a period, a named party widens every
                // step to this financial year; otherwise the steps stay undated.
                steps.Add(new AskStep($"s{i + 1}", d, d is "payments" or "receipts" ? ["amount"] : ["default"],
                    Filters: filters,
                    Period: q.Period.AsPeriod() ?? (q.Party is not null ? new AskPeriod("this_fy") : null)));
            }
            return Done(Plan("report", steps.ToArray()), q.UseAll());
        }

        // The same report over two periods is built twice, side by side. "sales this month and
        // sales last month" has two dataset words and gives two sales steps, one per period. With
        // a single dataset word, CompareToken reads it as a comparison instead.
        if (q.SecondPeriod is not null && q.Has("aur", "and") &&
            !q.Has("vs", "versus", "compare", "compared") && q.DatasetWordCount >= 2)
        {
            var first = BuildReport(q, q.Period.AsPeriod());
            var second = BuildReport(q, q.SecondPeriod.AsPeriod());
            // If either period yields no report, the question falls through to the single-report
            // path. Only the second step loses its comparison.
            if (first is not null && second is not null)
                return Done(Plan("report",
                    first with { Id = "s1" }, second with { Id = "s2", Compare = null }), q.UseAll());
        }

        // Returns on their own are answered for both sides.
        if (q.ReturnWords && !q.SalesWords && !q.PurchaseWords)
        {
            // Returns asked alone cover sales and purchase returns together, and listing words
            // group each of them by document.
            var listing = q.Has("show", "list", "all", "saare", "dikhao") ? new List<string> { "document" } : null;
            return Done(Plan("report",
                new AskStep("s1", "salesReturns", ["default"], GroupBy: listing, Period: q.Period.AsPeriod()),
                new AskStep("s2", "purchaseReturns", ["default"], GroupBy: listing, Period: q.Period.AsPeriod())), q.UseAll());
        }

        // "What share of sales went to ..." — two measures the menu already has, in one answer.
        if (q.Has("% of", "percent of", "percentage of", "pratishat") && q.ExpenseWords && q.SalesWords)
            return Done(new AskPlan(1, "report",
                [new AskStep("s1", "expenses", ["amount"], Period: q.Period.AsPeriod()),
                 new AskStep("s2", "sales", ["netAmount"], Period: q.Period.AsPeriod())],
                new AskCompose("ratio", ["s1", "s2"])), q.UseAll());

        // From here on there is one report step; the remaining branches only add a second step
        // that works over its results.
        var single = BuildReport(q, q.Period.AsPeriod());
        if (single is null) return null;

        // An item ranking asked about "their" supplier or stock gets a second step over the ranked items.
        if (single.GroupBy is [{ } only] && only == "item" && q.Has("their", "unka", "unki", "unke", "inka", "inki"))
        {
            // The second step takes the ranked items through FromStep "s1" and finds their last
            // purchase over all history, whatever period the ranking used.
            if (q.Has("last supplier", "supplier", "last purchase", "kisse kharida"))
                return Done(Plan("report",
                    single,
                    new AskStep("s2", "purchaseLines", ["lastPurchase"], GroupBy: ["item"],
                        Filters: [new AskFilter("item", "in", FromStep: "s1")],
                        Period: new AskPeriod("all_history"))), q.UseAll());
            // The stock step supplies quantity, so quantity is removed from the ranking step's
            // measures.
            if (q.Has("stock", "kitna bacha", "inventory"))
                return Done(Plan("report",
                    single with { Measures = single.Measures.Where(m => m != "quantity").ToList() },
                    new AskStep("s2", "stock", ["quantity"], GroupBy: ["item"],
                        Filters: [new AskFilter("item", "in", FromStep: "s1")])), q.UseAll());
        }
        // Sales by customer asked with what they owe adds their outstanding balance.
        if (single.Dataset == "sales" && single.GroupBy is [{ } dim] && dim == "party" &&
            q.Has("owe", "owes", "udhar", "baki", "dues", "outstanding", "lena"))
            return Done(Plan("report", single,
                new AskStep("s2", "outstanding", ["balance"], GroupBy: ["party"],
                    Filters: [V("direction", "receivable"),
                              new AskFilter("party", "in", FromStep: "s1")],
                    Period: new AskPeriod("as_of_today"))), q.UseAll());

        return Done(Plan("report", single), q.UseAll());
    }

    /// <summary>
    /// Builds the single step for one period, trying topics in a fixed order where the first match
    /// returns. The order is: changes between periods, cash and bank, statements and profit
    /// reports, money owed, batches, stock, GST, receipts, payments, expenses, purchases, batch
    /// buyers, item sales and finally sales. The period may be null, and several branches then
    /// choose their own default.
    /// </summary>
    static AskStep? BuildReport(Question q, AskPeriod? period)
    {
        // The comparison is read once, and only the expense, purchase and sales steps attach it.
        var compare = q.CompareToken;
        // "more than" between two periods asks which things went up or down.
        var threshold = q.SecondPeriod is not null && q.Has("than", "se zyada", "se kam", "se jyada")
            ? q.Has("more", "zyada", "jyada", "badha", "increase", "increased", "higher") ? "gt"
              : q.Has("less", "kam", "ghata", "decrease", "decreased", "dropped", "lower") ? "lt"
            : null : null;

        // This branch needs two periods. "which items sold more this month than last month"
        // becomes a salesLines step by item with quantity, filtered to change gt 0 against the
        // previous period and sorted by change, largest first. Customer words instead give sales
        // net amount by party.
        if (threshold is not null &&
            (q.Has("items", "item", "products") || q.Has("customers", "parties", "grahak")))
        {
            var lines = q.Has("items", "item", "products");
            return new AskStep("s1", lines ? "salesLines" : "sales",
                lines ? ["quantity"] : ["netAmount"],
                GroupBy: [lines ? "item" : "party"],
                Filters: [new AskFilter("change", threshold, Value: Json(0))],
                Period: period,
                Compare: new AskCompare("previous_period"),
                Sort: new AskSort("change", threshold == "gt" ? "desc" : "asc"));
        }

        // Cash in hand is the cash account's balance today, whatever period the question named.
        if (q.Has("cash in hand", "galla", "cash balance", "hath mein cash", "haath mein cash", "cash kitna hai"))
            return new AskStep("s1", "cashBank", ["balance"], Filters: [V("account", "cash")],
                Period: new AskPeriod("as_of_today"));

        // A named account with a balance word reads that account today; bank words without a named
        // account list every bank account.
        if (q.Account is { } account && q.Has("balance", "kitna hai", "kitne hai"))
            return new AskStep("s1", "cashBank", ["balance"],
                Filters: [Mention("account", account)], Period: new AskPeriod("as_of_today"));
        if (q.Has("bank balance", "bank mein", "bank me", "bank ka balance"))
            return new AskStep("s1", "cashBank", ["balance"], GroupBy: ["account"],
                Filters: [V("accountGroup", "bank")], Period: new AskPeriod("as_of_today"));

        if (q.Has("balance sheet", "trial balance"))
            return new AskStep("s1", "balances", ["default"], Period: period);
        // Net profit is tested before the generic profit-and-loss words, so "net profit" gives the
        // single netProfit measure rather than a grouped statement.
        if (q.Has("net profit", "net munafa", "shudh munafa", "net kamai"))
            return new AskStep("s1", "profitLoss", ["netProfit"], Period: period);
        if (q.Has("profit and loss", "profit loss", "pnl"))
            return new AskStep("s1", "profitLoss", ["default"], GroupBy: ["group"], Period: period);

        // Day close needs the today token; "hisab" with any other period falls through.
        if (q.Has("hisaab", "hisab", "day close", "galla milan") && q.Period.Token == "today")
            return new AskStep("s1", "dayClose", ["default"], Period: period);
        // A ledger needs a named party, and the year so far is its default window.
        if (q.Has("khata", "ledger", "statement", "khaata") && q.Party is { } p1)
            return new AskStep("s1", "partyStatement", ["default"],
                Filters: [Mention("party", p1)], Period: period ?? new AskPeriod("this_fy"));

        // Money owed, either way round.
        if (q.Receivable || q.Payable)
        {
            // A money-owed question grouped by party skips this block and ends with the sales
            // rules, where Report may pair sales by customer with their outstanding balances.
            if (q.GroupBy("party") is null)
            {
                // The result is discarded; the call only marks these words as understood.
                q.Has("grahak", "customer", "customers", "supplier", "suppliers", "se", "ko");
                var direction = V("direction", q.Receivable ? "receivable" : "payable");
                // Overdue lists the documents past due, with no period.
                if (q.Has("overdue", "late", "der se"))
                    return new AskStep("s1", "outstanding", ["default"], GroupBy: ["document"],
                        Filters: [direction, V("overdue", true)]);
                // "Which bills" is the bills themselves.
                if (q.Has("bill", "bills", "bil", "invoice", "invoices"))
                {
                    var filters = new List<AskFilter> { direction };
                    if (q.Party is { } who) filters.Add(Mention("party", who));
                    // "6000 se upar ke udhaar bill" keeps only bills still owing more than that.
                    if (q.AmountAbove is { } floor) filters.Add(new AskFilter("balance", "gt", Value: Json(floor)));
                    // Bills still owed are listed as they stand today.
                    return new AskStep("s1", "outstanding", ["default"], GroupBy: ["document"], Filters: filters,
                        Period: new AskPeriod("as_of_today"));
                }
                // Which or list words rank parties by balance, highest first.
                if (q.Has("which", "kaun", "kis", "konse", "kaunse", "not paid", "nahi diya", "list"))
                    return new AskStep("s1", "outstanding", ["balance"], GroupBy: ["party"],
                        Filters: [direction],
                        Period: new AskPeriod("as_of_today"), Sort: new AskSort("balance", "desc"));
                // How-many words count the parties owing or owed.
                if (q.Has("kitne customers", "how many customers", "kitne grahak", "kitne logon",
                          "kitne suppliers", "how many suppliers"))
                    return new AskStep("s1", "outstanding", ["partyCount"], Period: new AskPeriod("as_of_today"),
                        Filters: [direction]);
                // Anything else about money owed is one total balance as of today.
                return new AskStep("s1", "outstanding", ["balance"],
                    Filters: [direction], Period: new AskPeriod("as_of_today"));
            }
        }

        // Expiry and batch-wise words list batches. "expired" marks expired batches. Otherwise a
        // number after next, agle, within or in becomes a window of days ahead, so "expiring in 30
        // days" gives expiringWithinDays le 30.
        if (q.Has("expiry", "expire", "expiring", "expired") ||
            q.Has("batch wise", "batchwise", "by batch", "batch ke hisab"))
        {
            var f = new List<AskFilter>();
            if (q.Item is not null) f.Add(Mention("item", q.Item));
            if (q.Has("expired", "expire ho gaya", "expire ho chuka")) f.Add(V("expired", true));
            else if (q.NumberAfter("next", "agle", "within", "in") is { } days)
                f.Add(new AskFilter("expiringWithinDays", "le", Value: Json(days)));
            return new AskStep("s1", "batches", ["default"], GroupBy: ["batch"], Filters: f);
        }

        // Stock questions are read here except a ranking that asks for "their" stock, which Report
        // answers with a second step.
        if (q.StockWords && (!q.Has("top", "sabse") || !q.Has("their", "unka", "unki", "unke")))
        {
            var f = new List<AskFilter>();
            // Low-stock words set belowReorder. Zero-stock words filter quantity 0 only when low
            // was not asked, and "stock khatam" appears in both lists.
            var low = q.Has("low stock", "below reorder", "reorder", "kam stock", "stock khatam", "stock low", "short");
            if (low) f.Add(V("belowReorder", true));
            if (q.Has("zero stock", "out of stock", "khatam", "nil stock", "no stock") && !low)
                f.Add(new AskFilter("quantity", "eq", Value: Json(0)));
            if (q.Category is not null) f.Add(Mention("category", q.Category));
            if (q.Has("never sold", "kabhi nahi bika", "nahi bika", "not sold"))
                f.Add(V("soldInPeriod", false));

            // A listing by item comes from explicit listing words, a named category, or the
            // zero-stock filter.
            var wantsList = q.Has("items", "list", "kaun", "which", "dikhao", "show")
                            || q.Category is not null || f.Any(x => x.Field == "quantity");
            // Count and value answers take precedence over any listing.
            if (q.Has("kitne", "how many", "count"))
                return new AskStep("s1", "stock", ["itemCount"], Filters: f);
            if (q.Has("value", "worth", "kitne ka", "amount"))
                return new AskStep("s1", "stock", ["value"], Filters: f);
            // Only the never-sold filter needs a period, which defaults to this financial year.
            return new AskStep("s1", "stock", ["default"], GroupBy: wantsList ? ["item"] : null, Filters: f,
                Period: f.Any(x => x.Field == "soldInPeriod") ? period ?? new AskPeriod("this_fy") : null);
        }
        // Never-sold items asked without any stock word still read the stock dataset.
        if (q.Has("never sold", "kabhi nahi bika", "nahi bika", "not sold") &&
            q.Has("item", "items"))
            return new AskStep("s1", "stock", ["default"], GroupBy: ["item"],
                Filters: [V("soldInPeriod", false)], Period: period ?? new AskPeriod("this_fy"));

        // "With GST" and its kin describe a sales figure, not a tax report.
        if (q.Has("gst") && !q.Has("without gst", "excluding gst", "gst included",
                                    "including gst", "with gst", "incl gst", "gst rate"))
            return new AskStep("s1", "gst", ["outputTax", "itc"], Period: period);

        // Receipts are narrowed by mode and party. Listing or "when" words list receipts by
        // document; otherwise the amounts are summed. "<party> ka last payment kab aaya" lists
        // receipts, newest first, and keeps only one.
        if (q.ReceiptWords)
        {
            var filters = new List<AskFilter>();
            if (q.ModeWord is { } m) filters.Add(new AskFilter("mode", "in", Values: [m]));
            if (q.Party is { } payer) filters.Add(Mention("party", payer));
            // A listing or a "when" question lists the receipts; otherwise they are summed.
            var aggregates = q.Has("receipts", "list", "show", "dikhao") ||
                             q.Has("last", "kab");
            // "Last payment" is the one most recent receipt.
            var recentOne = q.Has("last", "kab", "latest");
            return new AskStep("s1", "receipts",
                aggregates
                    ? ["default"]
                    : ["amount"],
                GroupBy: aggregates ? ["document"] : null,
                Filters: filters,
                Period: period ?? (q.Party is not null ? new AskPeriod("this_fy") : null),
                Sort: recentOne ? new AskSort("date", "desc") : null,
                Limit: recentOne ? 1 : null);
        }
        // Supplier payments sum the amount, narrowed to the first named party as supplier.
        if (q.PaymentWords)
            return new AskStep("s1", "payments", ["amount"],
                Filters: q.Party is { } pt ? [Mention("supplier", pt)] : null, Period: period);

        // An expense question must name the dataset.
        if (q.ExpenseWords && !q.SalesWords && !q.PurchaseWords)
        {
            // A named head sums that head's amount; with no head, or when listing, the default
            // measure is used. Listing groups by document, otherwise head-wise words group by
            // head.
            var filters = new List<AskFilter>();
            if (q.ExpenseHead is { } h) filters.Add(Mention("expenseHead", h));
            var listing = q.Has("list", "show", "dikhao", "entries");
            var measures = filters.Count == 0 || listing ? new[] { "default" } : new[] { "amount" };
            return new AskStep("s1", "expenses", measures,
                GroupBy: !listing ? q.GroupBy("expenseHead") is { } hg ? [hg] : null : ["document"],
                Filters: filters, Period: period,
                Compare: compare is null ? null : new AskCompare(compare));
        }

        // Who supplies a named item.
        if (q.Has("who supplies", "supplier of", "kaun deta", "kisse kharida", "kahan se aata", "kaun bhejta"))
            if (q.Item is { } it1)
                return new AskStep("s1", "purchaseLines", ["quantity", "avgRate"],
                    GroupBy: ["supplier"], Filters: [Mention("item", it1)],
                    Period: period ?? new AskPeriod("this_fy"));
        // Bill or listing words list purchase documents. With a named supplier and no listing, the
        // window defaults to this financial year.
        if (q.PurchaseWords && !q.SalesWords)
        {
            var filters = new List<AskFilter>();
            if (q.Party is { } sp) filters.Add(Mention("supplier", sp));
            var listing = q.Has("bills", "bill", "list", "show", "dikhao");
            return new AskStep("s1", "purchases", ["default"],
                GroupBy: listing ? ["document"] : null, Filters: filters,
                Period: period ?? (q.Party is not null && !listing ? new AskPeriod("this_fy") : null),
                Compare: compare is null ? null : new AskCompare(compare));
        }

        // Whom a named batch was sold to.
        if (q.Batch is { } batch && q.Has("kis kis ko", "kisko", "kis ko", "whom", "to whom", "customers"))
            return new AskStep("s1", "salesLines", ["quantity"], GroupBy: ["party"],
                Filters: [Mention("batch", batch)],
                Period: period ?? new AskPeriod("this_fy"));

        // Item and category questions are answered from the sales lines.
        if (q.Item is not null || q.Category is not null ||
            q.Has("item", "items", "product", "products", "category", "profit",
                  "munafa", "bikne wala", "most sold", "best selling") ||
            q.GroupBy("item") is not null || q.GroupBy("category") is not null)
        {
            // Item and category words lead to sales lines only with sales, profit or ranking words
            // present; otherwise the question continues to the plain sales rules below.
            if (q.SalesWords || q.Has("profit", "top", "most", "sabse"))
            {
                var f = new List<AskFilter>();
                if (q.Item is not null) f.Add(Mention("item", q.Item));
                if (q.Category is not null) f.Add(Mention("category", q.Category));
                // Profit here is always the estimated gross profit, grouped by item only when
                // item-wise was asked.
                if (q.Has("gross profit", "profit"))
                    return new AskStep("s1", "salesLines", ["estimatedGrossProfit"],
                        GroupBy: q.GroupBy("item") is { } gpBy ? [gpBy] : null, Filters: f, Period: period);
                if (q.Has("kis kis ko", "kisko", "kis ko", "whom", "to whom", "customers") && q.Item is not null)
                    return new AskStep("s1", "salesLines", ["quantity"], GroupBy: ["party"], Filters: f,
                        Period: period ?? new AskPeriod("this_fy"));
                if (q.GroupBy("category") is not null)
                    return new AskStep("s1", "salesLines", ["taxableValue"], GroupBy: ["category"], Filters: f, Period: period);
                // With "top", items are ranked by taxable value and limited to the number after
                // top, or ten. Sold words without "top" rank by quantity, default to this month
                // and keep one, so "most sold item" gives a single item.
                if (q.Has("top") || q.Has("most", "sabse zyada", "sabse jyada", "best", "highest"))
                {
                    var bought = q.Has("bikne", "sold", "bika", "selling") && !q.Has("top");
                    var listed = q.NumberAfter("top") ?? (q.Has("top") ? 10 : 1);
                    if (!bought)
                        return new AskStep("s1", "salesLines", ["taxableValue", "quantity"],
                            GroupBy: ["item"], Filters: f, Period: period, Limit: (int)listed, Sort: new AskSort("taxableValue", "desc"));
                    return new AskStep("s1", "salesLines", ["quantity"], GroupBy: ["item"], Filters: f,
                        Period: period ?? new AskPeriod("this_month"), Sort: new AskSort("quantity", "desc"), Limit: (int)listed);
                }
                // Otherwise a total of taxable value, adding quantity when an item is named or
                // item-wise was asked.
                var hasItem = q.Item is not null || q.GroupBy("item") is not null;
                return new AskStep("s1", "salesLines", hasItem ? new[] { "taxableValue", "quantity" } : new[] { "taxableValue" },
                    GroupBy: q.GroupBy("item") is { } grBy ? [grBy] : null, Filters: f, Period: period);
            }
        }

        // Sales is the last resort: sales words, bill words without purchase words, or party
        // grouping that is not about purchases or expenses.
        var salesIntent = q.SalesWords || (q.Has("bills", "bill") && !q.PurchaseWords) ||
                          (q.GroupBy("party") is not null && !q.PurchaseWords && !q.ExpenseWords);

        if (salesIntent)
        {
            var filters = new List<AskFilter>();
            // Udhar or credit, but not a credit note, selects credit sales, and then no payment
            // mode filter is added.
            if (q.Has("udhar", "credit") && !q.Has("credit note"))
                filters.Add(V("creditOrCash", "credit"));
            if (q.Has("cancelled", "cancel")) filters.Add(V("status", "cancelled"));
            if (q.ModeWord is { } mode && !filters.Any(f => f.Field == "creditOrCash"))
                filters.Add(new AskFilter("paymentMode", "in", Values: [mode]));
            if (q.Has("wholesale", "thok")) filters.Add(V("partyIsWholesale", true));
            if (q.User is { } creator) filters.Add(Mention("createdBy", creator));
            if (q.Parties.Count > 1)
                // Several parties are one answer over all of them.
                filters.Add(new AskFilter("party", "in",
                    string.Join("|", q.Parties.Select(p => p.Text))));
            else if (q.Party is { } p) filters.Add(Mention("party", p));
            if (q.AmountAbove is { } floor2) filters.Add(new AskFilter("grossAmount", "gt", Value: Json(floor2)));

            // Only the first grouping found is used, in the order party, month, week, day, payment
            // mode.
            var grouped = q.GroupBy("party") ?? q.GroupBy("month") ?? q.GroupBy("week") ?? q.GroupBy("day")
                          ?? q.GroupBy("paymentMode");
            // "How many" asks a count, never a listing of bills.
            var many = q.Has("kitne", "how many", "number of", "count");
            // A listing is by document. It comes from explicit listing words, or "bill" with any
            // filter, and never with a grouping or a count.
            var listing = grouped is null && !many &&
                          (q.Has("bills", "list", "register", "dikhao", "show", "saare", "sare") ||
                           q.Has("bill") && filters.Count > 0);
            // The first matching measure wins: bill count, average, tax, taxable, gross, then net
            // for party grouping or "net", else the default. Grouping by payment mode reports the
            // gross amount.
            string[] measure = q.Has("kitne bill", "how many bills", "how many bill",
                                     "number of bills", "bill count", "kitne bills") ? ["billCount"]
                : q.Has("avg", "average", "ausat") ? ["avgBillValue"]
                : q.Has("tax collected", "gst collected", "sales tax", "tax amount") ? ["taxAmount"]
                : q.Has("without gst", "excluding gst", "taxable", "bina gst") ? ["taxableValue"]
                : q.Has("gst included", "including gst", "with gst", "incl gst", "gst ke saath") || grouped == "paymentMode" ? ["grossAmount"]
                : grouped == "party" || q.Has("net") ? ["netAmount"]
                : ["default"];
            // Top applies only with party grouping, sorting by net amount with a default limit of
            // ten.
            var top = q.Has("top") && grouped == "party";
            // Without a date: a monthly grid and one party's listing cover the financial year;
            // any other filtered, grouped or specific figure covers this month; a plain total stays undated.
            period ??= grouped == "month" ? new AskPeriod("this_fy")
                : filters.Any(f => f.Field == "party" && f.Op == "eq") && listing ? new AskPeriod("this_fy")
                : listing || filters.Count > 0 || grouped is not null || measure[0] != "default" ? new AskPeriod("this_month")
                : null;
            // "cash sales" has a payment mode filter and no date, so it covers this month. "sales"
            // alone keeps a null period, and "month wise sales" covers this financial year. Excel
            // words ask for xlsx and pdf for pdf.
            return new AskStep("s1", "sales", measure,
                GroupBy: listing ? ["document"] : grouped is not null ? [grouped] : null,
                Filters: filters.Count == 0 ? null : filters, Period: period,
                Compare: compare is null ? null : new AskCompare(compare),
                Sort: top ? new AskSort("netAmount", "desc") : null,
                Limit: top ? (int)(q.NumberAfter("top") ?? 10) : null,
                Export: q.Has("excel", "export", "xlsx") ? "xlsx" : q.Has("pdf") ? "pdf" : null);
        }

        // No sales intent either, so Report returns null and Decide falls back to follow-ups and
        // clarifications.
        return null;
    }

    // ----- small helpers -----

    static AskPlan Plan(string outcome, params AskStep[] steps) =>
        new(1, outcome, Steps: steps);

    /// <summary>
    /// V compares a field for equality with a typed JSON value.
    /// </summary>
    static AskFilter V(string field, object value) =>
        new(field, "eq", Value: Json(value));

    /// <summary>
    /// Mention compares for equality with the name's text as the question spelled it, rather than
    /// with a value.
    /// </summary>
    static AskFilter Mention(string field, Question.Found found) =>
        new(field, "eq", Mention: found.Text);

    // Filter values are typed JSON, so the plan survives the clarifying exchange as JSON.
    // Money drops its trailing zeros, so 500.00 and 500 serialize alike.
    static JsonElement Json(object? value) =>
        JsonSerializer.SerializeToElement(value is decimal d ? d / 1.0000000000000000000000000000m : value);

    // A question the rules understood completely is confident; words left over keep the doubt visible.
    static AskInterpretation Done(AskPlan plan, IReadOnlyList<string> unhandled) =>
        new(plan, unhandled.Count == 0 ? RouteConfidence.Confident : RouteConfidence.Statistical, unhandled, null, "rules");

    /// <summary>
    /// Refusals and clarifications carry no steps and an empty unhandled list, so Done rates them
    /// confident; Interpret reads the clarify code back to find its readings.
    /// </summary>
    static AskInterpretation Unsupported(string code, Question? q = null) =>
        Done(new AskPlan(1, "unsupported", null, null, null, new AskCode(code)), []);

    static AskInterpretation Clarify(string code, Question q) =>
        Done(new AskPlan(1, "clarify", null, null, new AskCode(code)), []);
}
