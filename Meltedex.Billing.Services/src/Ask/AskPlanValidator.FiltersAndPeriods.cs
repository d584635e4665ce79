/*
 * Checks one filter and one period of a step against the catalogue. A filter must name a field the
 * dataset may be filtered by, use an operator of that field's kind and carry exactly one operand:
 * a mention the question spells out, a literal value of the right kind, a list drawn from the
 * field's choices, a context handle that fits the field, or an earlier step. A period must use a
 * known token with only the parameters that token takes, all of them present and in range.
 */
using System.Collections.Generic;
using System.Linq;
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.Ask
{
    public static partial class AskPlanValidator
    {
        private static void ValidateFilter(AskFilter filter, AskDatasetDefinition dataset, AskStep step, string path,
            List<string> earlier, string question, AskContext context, System.Action<string, string> error)
        {
            // Without a field definition there is no kind to check the operator and operand against.
            if (!dataset.Filters.TryGetValue(filter.Field ?? "", out var field))
            { error("filter_field_unknown", path + ".field"); return; }

            if (!AskCatalogue.OperatorsByKind[field.Kind].Contains(filter.Op ?? ""))
                error("filter_op_unknown", path + ".op");

            // A changed-since figure only exists against a comparison period.
            if (field.Kind == AskFieldKind.Computed && step.Compare == null)
                error("change_needs_compare", path + ".field");

            // Exactly one of mention, value, values, contextRef and fromStep.
            var operands = (filter.Mention != null ? 1 : 0) + (filter.Value != null ? 1 : 0) + (filter.Values != null ? 1 : 0)
                + (filter.ContextRef != null ? 1 : 0) + (filter.FromStep != null ? 1 : 0);
            if (operands != 1) { error("filter_operand_count", path); return; }

            if (filter.Mention is { } mention)
            {
                switch (field.Kind)
                {
                    // Several names travel joined by "|", and each must be spelled out in the
                    // question: the server resolves the names, it never takes a guessed one.
                    case AskFieldKind.Entity or AskFieldKind.EntityOrChoice:
                        var names = mention.Split('|', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
                        if (names.Length == 0 || names.Any(n => !Quoted(n, question)))
                            error("mention_not_in_question", path + ".mention");
                        break;
                    // An amount the user typed, matched as typed.
                    case AskFieldKind.QuotedNumber:
                        if (!QuotedNumber(mention, question)) error(AskNumberGrounding.Code, path + ".mention");
                        break;
                    // Choices, flags, dates and thresholds are values, never mentions.
                    default:
                        error("mention_not_allowed", path + ".mention");
                        break;
                }
            }

            if (filter.Value is { } value)
                ValidateValue(value, field, filter.Op ?? "", path + ".value", error);

            if (filter.Values is { } values)
            {
                if (values.Count == 0) error("values_empty", path + ".values");
                switch (field.Kind)
                {
                    case AskFieldKind.Choice or AskFieldKind.EntityOrChoice:
                        if (values.Any(v => field.Choices?.Contains(v) != true)) error("value_not_in_choices", path + ".values");
                        break;
                    case AskFieldKind.Entity or AskFieldKind.QuotedNumber:
                        error("entity_needs_mention", path + ".values");
                        break;
                    default:
                        error("value_type", path + ".values");
                        break;
                }
            }

            // A handle must be one the previous answer handed over, of a kind that fits the field.
            if (filter.ContextRef is { } handle &&
                !(context.Handles.TryGetValue(handle, out var known) && ContextFits(known.Kind, filter.Field!)))
                error("context_ref_unknown", path + ".contextRef");

            // Rows can only be taken from a step that runs before this one, and only as records.
            if (filter.FromStep is { } from)
            {
                if (!earlier.Contains(from)) error("from_step_unknown", path + ".fromStep");
                if (field.Kind is not (AskFieldKind.Entity or AskFieldKind.EntityOrChoice))
                    error("from_step_needs_entity", path + ".fromStep");
            }
        }

        /// <summary>
        /// A known token with only the parameters it takes, each present where the token needs it
        /// and inside the calendar's range. Dates given as text are left to the period resolver,
        /// which says which date does not exist.
        /// </summary>
        private static void ValidatePeriod(AskPeriod period, string path, string question, System.Action<string, string> error)
        {
            if (!AskCatalogue.PeriodTokens.TryGetValue(period.Token ?? "", out var allowed))
            { error("period_token_unknown", path + ".token"); return; }

            var given = new (string Name, bool Set)[]
            {
                ("month", period.Month != null), ("year", period.Year != null), ("day", period.Day != null),
                ("n", period.N != null), ("from", period.From != null), ("to", period.To != null),
            };
            foreach (var (name, set) in given)
                if (set && !allowed.Contains(name)) error("period_param_not_allowed", path + "." + name);

            string[] required = period.Token switch
            {
                "month" => ["month"],
                "date" => ["day", "month"],
                "fy" => ["year"],
                "last_n_days" => ["n"],
                "range" => ["from", "to"],
                "as_of" => ["from"],
                _ => [],
            };
            foreach (var name in required)
                if (!given.Any(g => g.Name == name && g.Set)) error("period_param_missing", path + "." + name);

            if (period.Month is { } month && month is < 1 or > 12) error("period_value_out_of_range", path + ".month");
            if (period.Day is { } day && day is < 1 or > 31) error("period_value_out_of_range", path + ".day");
            if (period.N is { } n && n < 1) error("period_value_out_of_range", path + ".n");
            // A year the calendar can hold, with room for the year after it.
            if (period.Year is { } year && year is < 1 or > 9998) error("period_value_out_of_range", path + ".year");
        }
    }
}
