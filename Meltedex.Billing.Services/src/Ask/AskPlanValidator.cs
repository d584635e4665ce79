/*
 * Checks a drafted plan against the question and the catalogue, and never changes the plan. The
 * top-level shape is checked first: question length, version, outcome, whether steps are allowed,
 * and the clarify and unsupported pairing. Each step is then checked in order through ValidateStep
 * and its helpers. After that come the compose block and the mentions, which are matched against
 * the question's own text. Every helper reports through one error delegate into a shared list.
 * Qualifier warnings are worked out only when no error was found.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.Ask
{
    /// <summary>
    /// Manual Sections 4-6: the server's own checking. The model is one input; this is the
    /// authority. It never rewrites an answer - it refuses or asks.
    /// </summary>
    public static partial class AskPlanValidator
    {
        /// <summary>
        /// A question longer than this is an error unless the plan's outcome is "unsupported", so a
        /// plan that declines a long question still passes this check.
        /// </summary>
        public const int MaximumQuestionLength = 500;
        public const int MaximumSteps = 4;
        public const int MaximumGroupBy = 2;
        public const int MaximumFilters = 10;
        public const int MaximumLimit = 200;

        public static AskValidationResult Validate(AskPlan plan, string question, AskContext? context = null)
        {
            // Defaulting here means the step and filter helpers never receive a null context.
            context ??= AskContext.Empty;
            var errors = new List<AskIssue>();
            var warnings = new List<AskIssue>();
            // This local function is handed down to ValidateStep and the helpers it calls, so
            // their issues land in the same errors list as the top-level ones.
            void error(string code, string path) => errors.Add(new AskIssue(code, path));

            if (question.Length > MaximumQuestionLength && plan.Outcome != "unsupported")
                errors.Add(new AskIssue("question_too_long", "question"));
            if (plan.V != 1)
                errors.Add(new AskIssue("plan_version", "v"));
            // A null outcome is compared as "" and fails here. The early return skips every later
            // check, because those checks depend on a known outcome. It is also the only path that
            // returns a null third value.
            if (!AskCatalogue.Outcomes.Contains(plan.Outcome ?? ""))
            {
                errors.Add(new AskIssue("outcome_unknown", "outcome"));
                return new AskValidationResult(errors, warnings, null);
            }

            var steps = plan.Steps ?? System.Array.Empty<AskStep>();
            // Clarify and unsupported outcomes carry no steps. The two checks below enforce that
            // in both directions.
            bool hasAnswer = plan.Outcome is "report" or "lookup" or "entity" or "explain";

            if (hasAnswer && steps.Count == 0) errors.Add(new AskIssue("steps_missing", "steps"));
            if (!hasAnswer && steps.Count > 0) errors.Add(new AskIssue("steps_not_allowed", "steps"));
            // Step count is only reported here, not capped: every step is still validated, so a
            // five-step plan also gets per-step issues for all five.
            if (steps.Count > MaximumSteps) errors.Add(new AskIssue("too_many_steps", "steps"));

            // The clarify block must be present exactly when the outcome is "clarify". For
            // example, outcome "report" with a Clarify block gives true != false, which is a
            // mismatch.
            if ((plan.Outcome == "clarify") != (plan.Clarify != null))
                errors.Add(new AskIssue("clarify_mismatch", "clarify"));
            // The code is checked whenever a block exists, even if a mismatch was already
            // reported, so one plan can carry both issues.
            if (plan.Clarify is { } clarify && !AskCatalogue.ClarifyCodes.Contains(clarify.Code ?? ""))
                errors.Add(new AskIssue("clarify_code_unknown", "clarify.code"));

            if ((plan.Outcome == "unsupported") != (plan.Unsupported != null))
                errors.Add(new AskIssue("unsupported_mismatch", "unsupported"));
            if (plan.Unsupported is { } unsupported && !AskCatalogue.UnsupportedCodes.Contains(unsupported.Code ?? ""))
                errors.Add(new AskIssue("unsupported_code_unknown", "unsupported.code"));

            var ids = new List<string>();
            for (int i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                string path = $"steps[{i}]";
                // At this point ids holds only earlier steps, so a duplicate is flagged on its
                // second and later occurrences, not on the first.
                if (string.IsNullOrWhiteSpace(step.Id) || ids.Contains(step.Id)) errors.Add(new AskIssue("step_id_invalid", path + ".id"));

                // The current id is not yet in ids, so the step is validated with the ids of
                // earlier steps only.
                ValidateStep(plan, step, path, ids, question, context, error);

                // Blank ids are never recorded, so a later compose reference to a blank id always
                // fails.
                if (!string.IsNullOrWhiteSpace(step.Id)) ids.Add(step.Id);
            }

            if (plan.Compose != null)
            {
                var compose = plan.Compose;
                if (!AskCatalogue.ComposeOps.Contains(compose.Op ?? ""))
                    errors.Add(new AskIssue("compose_op_unknown", "compose.op"));
                var of = compose.Of ?? System.Array.Empty<string>();
                // Both ids must be present and distinct under ordinal comparison. ["s1","s1"] has
                // one distinct id and fails, while ["A","a"] counts as two.
                if (of.Count != 2 || of.Distinct(System.StringComparer.Ordinal).Count() != 2)
                    errors.Add(new AskIssue("compose_needs_two_steps", "compose.of"));
                // Each id missing from the recorded steps adds its own issue, so two unknown ids
                // give two identical entries.
                foreach (string id in of)
                    if (!ids.Contains(id)) errors.Add(new AskIssue("compose_step_missing", "compose.of"));
                // A keep list is allowed only with the compareColumns operation, and it is
                // rejected even when the operation itself is unknown.
                if (compose.Keep != null && compose.Op != "compareColumns")
                    errors.Add(new AskIssue("compose_keep_not_allowed", "compose.keep"));
            }

            // Mention values must be quoted in the question - the model names entities, the server
            // resolves the names (manual section 4), and a value the user never typed is a guess.
            foreach ((string kind, var values) in MentionLists(plan.Mentions))
                foreach (string value in values)
                    if (!Quoted(value, question))
                        errors.Add(new AskIssue("mention_not_in_question", "mentions." + kind));

            // Manual section 6 rule 3: every conditional word the user typed must reach the plan.
            // If it stopped being recognised, say so - "GST included?" is not an answer.
            var unresolved = errors.Count == 0 ? UnresolvedQualifiers(plan, question) : System.Array.Empty<string>();
            // Each warning code carries the check's label after the colon, for example
            // "qualifier_not_reflected:between".
            foreach (string word in unresolved)
                warnings.Add(new AskIssue("qualifier_not_reflected:" + word, "question"));

            // The third value is an empty array when errors exist, otherwise the list of
            // unreflected labels.
            return new AskValidationResult(errors, warnings, unresolved);
        }

        private static void ValidateStep(AskPlan plan, AskStep step, string path, List<string> earlier,
            string question, AskContext context, System.Action<string, string> error)
        {
            // Without a dataset definition, the measure, dimension, filter and sort checks have
            // nothing to compare against, so the step stops here.
            if (!AskCatalogue.Datasets.TryGetValue(step.Dataset ?? "", out var dataset))
            { error("dataset_unknown", path + ".dataset"); return; }

            // The outcome ties the dataset: lookups must read documents, and entity answers must
            // read item or party.
            if (plan.Outcome == "lookup" && dataset.Name != "documents")
                error("lookup_needs_documents", path + ".dataset");
            if (plan.Outcome == "entity" && dataset.Name is not ("item" or "party"))
                error("entity_needs_item_or_party", path + ".dataset");

            var measures = step.Measures ?? System.Array.Empty<string>();
            // "default" is accepted as a measure for every dataset, without consulting its measure
            // list.
            if (measures.Count == 0) error("measures_missing", path + ".measures");
            foreach (string measure in measures)
                if (measure != "default" && !dataset.Measures.Contains(measure))
                    error("measure_unknown", path + ".measures");

            var groupBy = step.GroupBy ?? System.Array.Empty<string>();
            // Exceeding the group-by limit does not stop the per-dimension check, so one step can
            // report both problems.
            if (groupBy.Count > MaximumGroupBy) error("too_many_group_by", path + ".groupBy");
            foreach (string dimension in groupBy)
                if (!dataset.Dimensions.Contains(dimension)) error("dimension_unknown", path + ".groupBy");

            var filters = step.Filters ?? System.Array.Empty<AskFilter>();
            if (filters.Count > MaximumFilters) error("too_many_filters", path + ".filters");
            // Each filter gets an indexed path such as "steps[0].filters[3]", and the ids of
            // earlier steps and the question are passed along with it.
            for (int i = 0; i < filters.Count; i++)
                ValidateFilter(filters[i], dataset, step, $"{path}.filters[{i}]", earlier, question, context, error);

            if (step.Period is { } period)
                ValidatePeriod(period, path + ".period", question, error);

            if (step.Compare is { } compare)
            {
                if (!AskCatalogue.CompareTokens.Contains(compare.Token ?? ""))
                    error("compare_token_unknown", path + ".compare");
                // A compare token needs a period to compare against. An unknown token and a
                // missing period are reported separately.
                if (step.Period == null) error("compare_needs_period", path + ".compare");
            }

            if (step.Sort is { } sort)
            {
                if (!AskCatalogue.CanSortBy(dataset, sort.By ?? ""))
                    error("sort_field_unknown", path + ".sort.by");
                // Sorting by "change" only makes sense against a compare. Whether "change" is a
                // sortable field at all is decided by CanSortBy.
                if (sort.By == "change" && step.Compare == null)
                    error("sort_change_needs_compare", path + ".sort.by");
                if (!AskCatalogue.SortDirections.Contains(sort.Dir ?? ""))
                    error("sort_direction_unknown", path + ".sort.dir");
            }

            // A missing limit is allowed. A given limit must lie in 1..200, so 0 and 201 both
            // fail.
            if (step.Limit is { } limit && (limit < 1 || limit > MaximumLimit))
                error("limit_out_of_range", path + ".limit");

            if (step.Export is { } export && !AskCatalogue.Exports.Contains(export))
                error("export_unknown", path + ".export");
        }

        /// <summary>
        /// Checks a literal filter value's JSON kind against the field's kind, then applies one
        /// sign rule to plain numeric fields.
        /// </summary>
        private static void ValidateValue(JsonElement value, AskFieldDefinition field, string op, string path, System.Action<string, string> error)
        {
            switch (field.Kind)
            {
                case AskFieldKind.Flag:
                    if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) error("value_type", path);
                    break;
                case AskFieldKind.Number or AskFieldKind.Computed:
                    if (value.ValueKind != JsonValueKind.Number) error("value_type", path);
                    break;
                case AskFieldKind.Choice or AskFieldKind.EntityOrChoice:
                    // A field with no choices list makes the comparison null, not true, so every
                    // value for it is rejected.
                    if (value.ValueKind != JsonValueKind.String || field.Choices?.Contains(value.GetString()) != true)
                        error("value_not_in_choices", path);
                    break;
                case AskFieldKind.Date:
                    // The date must be exactly "yyyy-MM-dd" in the invariant culture: "2024-3-5"
                    // fails, "2024-03-05" passes.
                    if (value.ValueKind != JsonValueKind.String
                        || !System.DateTime.TryParseExact(value.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                        error("value_type", path);
                    break;
                // Entity and quoted-number fields never accept a literal value. Their values have
                // to come from what the user typed.
                case AskFieldKind.Entity or AskFieldKind.QuotedNumber:
                    error("entity_needs_mention", path);
                    break;
            }
            // The "gt" or "ge" pattern applies to op alone. A lower bound below zero on a plain
            // Number field is rejected, for example amount gt -5. Computed fields are exempt.
            if (value.ValueKind == JsonValueKind.Number && value.GetDecimal() < 0 && field.Kind == AskFieldKind.Number && op is "gt" or "ge")
                error("value_out_of_range", path);
        }

        /// <summary>
        /// Maps a context kind to the filter fields it may fill: a party context fits "party" or
        /// "supplier", and both "items" and "item" fit "item". Unknown kinds never fit.
        /// </summary>
        private static bool ContextFits(string kind, string field) => kind switch
        {
            "party" => field is "party" or "supplier",
            "items" or "item" => field is "item",
            "user" => field is "createdBy" or "user",
            "category" => field is "category",
            "expenseHead" => field is "expenseHead",
            "account" => field is "account",
            "batch" => field is "batch",
            _ => false,
        };

        /// <summary>
        /// Only non-null lists are yielded. The kind name becomes the issue path, for example
        /// "mentions.parties".
        /// </summary>
        private static IEnumerable<(string Kind, IReadOnlyList<string> Values)> MentionLists(AskMentions? m)
        {
            if (m == null) yield break;
            if (m.Parties is { } p) yield return ("parties", p);
            if (m.Items is { } i) yield return ("items", i);
            if (m.Documents is { } d) yield return ("documents", d);
            if (m.Amounts is { } a) yield return ("amounts", a);
            if (m.ExpenseHeads is { } e) yield return ("expenseHeads", e);
            if (m.Categories is { } c) yield return ("categories", c);
            if (m.Users is { } u) yield return ("users", u);
        }

        /// <summary>Punctuation and spacing merge ("E-commerce" == "ECommerce").</summary>
        private static string Squash(string value) =>
            Regex.Replace(value.ToLowerInvariant(), @"[^\p{L}\p{Nd}]+", "", RegexOptions.CultureInvariant);

        /// <summary>
        /// Manual 4.1: "match the structured party/item tables and real values, never model text".
        /// Letters-and-digits squashed: "S S Electronics" matches "S S  Electronics" (doubled space
        /// copied from the register) and "ss electronics" (the question). 60 is well above a
        /// legal-name line so a legitimate party still matches; it stops a thousand-character
        /// alias from quoting itself.
        /// </summary>
        internal static bool Quoted(string value, string question)
        {
            // "S S Electronics" squashes to "sselectronics", and a question like "sales to ss
            // electronics" squashes to a string containing it. A value that is all punctuation
            // squashes to empty and is refused.
            string squashed = Squash(value);
            return squashed.Length > 0 && squashed.Length <= 60 && Squash(question).Contains(squashed);
        }

        /// <summary>
        /// An amount the user typed. Grouping commas and spaces are ignored on both sides, and
        /// digit boundaries keep "100.50" from matching inside "100.507".
        /// </summary>
        internal static bool QuotedNumber(string value, string question)
        {
            // "1,00,000" becomes "100000" here. The result must then be plain digits with an
            // optional decimal part, so "12a" or "-5" returns false.
            string squashed = Regex.Replace(value, @"[,\s]", "");
            if (!Regex.IsMatch(squashed, @"^\d+(\.\d+)?$")) return false;

            // Only commas between digits are removed from the question, so "1,00,000" matches
            // while a comma that ends a clause is kept.
            string stripped = Regex.Replace(question, @"(?<=\d),(?=\d)", "");
            // The lookbehind rejects a preceding digit or dot, and the lookahead rejects a
            // following digit or decimal part. With value "100.50" and a question holding "100.507", the trailing
            // 7 blocks the match.
            return Regex.IsMatch(stripped, @"(?<![\d.])" + Regex.Escape(squashed) + @"(?![\d]|\.\d)", RegexOptions.CultureInvariant);
        }

        /// <summary>Qualifier words the plan engine recognises.</summary>
        private static readonly string[] Qualifiers = new[]
        {
            "wholesale", "excluding", "except", "without", "only", "sirf", "bina", "cancelled",
            "credit", "udhar", "udhaar", "overdue", "upi", "between", "above", "below", "upar",
            "neeche", "returned",
        };

        private static IReadOnlyList<string> UnresolvedQualifiers(AskPlan plan, string question)
        {
            var steps = plan.Steps ?? System.Array.Empty<AskStep>();
            // A plan without steps has nothing a qualifier could be reflected in, so no warnings
            // are raised.
            if (steps.Count == 0) return System.Array.Empty<string>();

            // Every run of non-letters and non-digits becomes one space, with padding at both
            // ends. So "Only UPI?" becomes " only upi ", and whole-word and two-word phrases match
            // through " word ".
            string text = " " + Regex.Replace(question.ToLowerInvariant(), @"[^\p{L}\p{Nd}]+", " ") + " ";
            // Each filter is paired with its step, so compared can look up the field in that
            // step's dataset.
            var filters = steps.SelectMany(st => (st.Filters ?? System.Array.Empty<AskFilter>()).Select(f => (st, f))).ToList();

            // A word counts as a filter value if it is the scalar string value or appears in the
            // values list.
            static bool eq(AskFilter f, string word) =>
                f.Value is { } v && v.ValueKind == JsonValueKind.String && v.GetString() == word ||
                f.Values is { } list && list.Contains(word);

            bool has(params string[] words) => words.Any(w => text.Contains(" " + w + " "));
            bool filtered(string field, System.Func<AskFilter, bool>? also = null) =>
                filters.Any(x => x.f.Field == field && (also?.Invoke(x.f) ?? true));
            // A case-insensitive substring of the filter's mention. This same test on the check
            // label also suppresses warnings at the end.
            bool mentioned(string word) =>
                filters.Any(x => x.f.Mention?.Contains(word, System.StringComparison.OrdinalIgnoreCase) == true);
            bool valued(string word) => filters.Any(x => eq(x.f, word));
            bool fromDataset(params string[] names) => steps.Any(st => names.Contains(st.Dataset));
            bool measured(params string[] names) => steps.Any(st => st.Measures?.Any(m => names.Contains(m)) == true);
            // Counts only range operators on number, computed, date or quoted-number fields. A
            // filter on an unknown dataset or field never counts.
            bool compared(params string[] ops) => filters.Any(x => ops.Contains(x.f.Op)
                && AskCatalogue.Datasets.TryGetValue(x.st.Dataset, out var definition)
                && definition.Filters.TryGetValue(x.f.Field, out var fieldDefinition)
                && fieldDefinition.Kind is AskFieldKind.Number or AskFieldKind.Computed or AskFieldKind.Date or AskFieldKind.QuotedNumber);

            // When GST is named, "without"/"bina"/"excluding" means the "without GST" check, which
            // needs a taxable measure. The plain "excluding" check is switched off, so it does not
            // also demand an "ne" filter.
            bool gst = has("gst", "tax", "taxes");
            // Each entry is a label, whether the question asks for it, and whether the plan
            // reflects it. For example, "between 500 and 1000" with only a ge filter fails the
            // "le"/"lt" half, and without a range period it is unreflected.
            var checks = new[]
            {
                ("wholesale", has("wholesale"), filtered("partyIsWholesale")),
                ("excluding", has("excluding", "except", "bina", "without", "chhodkar", "chod", "chodke") && !gst,
                    filters.Any(x => x.f.Op == "ne")),
                ("without GST", has("without", "bina", "excluding") && gst, measured("taxableValue", "taxable")),
                ("only", has("only", "sirf", "keval"), filters.Count > 0 || steps.Any(st => st.Dataset is AskCatalogue.Items or AskCatalogue.ProfitLoss)),
                ("cancelled", has("cancelled", "canceled", "cancel"), valued("cancelled")),
                ("credit", has("credit", "udhar", "udhaar", "udhari", "udhaari") && !has("note", "notes"),
                    valued("credit") || fromDataset("outstanding", "partyStatement")),
                ("overdue", has("overdue"), filtered("overdue")),
                ("UPI", has("upi"), valued("upi") || mentioned("upi")),
                ("cash", has("cash", "nakad", "galla", "galle"), valued("cash") || mentioned("cash") || fromDataset("cashBank", "dayClose")),
                ("between", has("between", "beech"),
                    compared("ge", "gt") && compared("le", "lt")
                    || steps.Any(st => st.Period?.Token == "range")),
                ("above", has("above", "upar", "over", "more than", "zyada se", "se zyada"),
                    compared("gt", "ge") || plan.Compose?.Op == "compareColumns"),
                ("below", has("below", "neeche", "under", "less than", "se kam"),
                    compared("lt", "le") || filtered("belowReorder") || plan.Compose?.Op == "compareColumns"),
                ("how many", has("how many", "number of", "count") || Regex.IsMatch(text, @" kitne (bills?|invoices?|items?|customers?|grahak|suppliers?|parties|log|entries|notes?) "),
                    measured("billCount", "noteCount", "itemCount", "partyCount", "count", "openBills", "batches")),
                ("average", has("average", "avg", "ausat", "aosat"),
                    measured("avgBillValue", "avgRate")),
                ("top", has("top", "highest", "sabse zyada", "sabse jyada"), steps.Any(st => st.Sort?.Dir == "desc" && st.Limit.HasValue)),
                ("compare", has("compare", "compared", "vs", "versus", "mukable", "muqable", "tulna"),
                    steps.Any(st => st.Compare != null) || steps.Count >= 2 || filters.Any(x => x.f.Mention?.Contains('|') == true)),
                ("gst", has("gst") && !has("without", "bina", "excluding", "included", "including", "incl"),
                    fromDataset("gst") || measured("taxAmount", "gstRate", "itcAmount", "netTaxAmount", "outputTax", "itc", "payable", "gstItc")),
                ("dues", has("lena", "dena", "owe", "owes", "baki", "bakaya", "udhari", "outstanding", "receivable", "receivables", "payable", "payables", "dues"),
                    fromDataset("outstanding", "partyStatement", "party", "gst") || measured("dueAmount", "balance", "unpaid")),
                ("rate", has("rate", "price", "bhav") || text.Contains(" kitne mein ", System.StringComparison.Ordinal),
                    fromDataset("item") || measured("avgRate", "saleRate", "purchaseRate", "lastPurchase", "gstRate", "mrp")),
                ("profit", has("profit", "margin", "munafa", "fayda", "kamai"),
                    measured("estimatedGrossProfit", "grossProfit", "netProfit", "amount") && fromDataset("salesLines", "profitLoss")),
                ("returns", has("returned", "returns", "wapas", "vapas", "wapsi"),
                    fromDataset("salesReturns", "purchaseReturns") || measured("returnsAmount", "noteCount") || valued("salesReturn") || valued("purchaseReturn")),
            };

            // A label is returned when it was asked for, was not reflected, and no filter mention
            // contains the label itself.
            return checks.Where(c => c.Item2 && !c.Item3 && !mentioned(c.Item1)).Select(c => c.Item1).ToList();
        }
    }
}
