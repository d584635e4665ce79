/*
 * Grades one AskPlan against an expected one and returns a readable line for every mismatch, not
 * just the first. Differences renders each resolver input of both plans as a canonical string and
 * compares them: first the outcome and codes, then the steps pairwise, then compose. The helpers
 * strip out differences in order, case, spacing, apostrophes and number formatting.
 */
namespace Meltedex.Billing.Services.Ask;

using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Meltedex.Billing.Contracts;

/*
 * Comparison used to grade a plan against the expected plan. It interprets
 * nothing: it compares the two plans' resolver inputs (dataset, measures,
 * group-by, filters, period, compare, sort, limit, export), sorting unordered
 * sets and numerically normalising numeric filter values, and lists every
 * difference rather than stopping at the first.
 */

public static class AskPlanGrading
{
	public static IReadOnlyList<string> Differences(AskPlan expected, AskPlan actual)
	{
		var diffs = new List<string>();
		// Null and empty compare equal, but null prints as "-", e.g. "step1.dataset: expected
		// sales, got -".
		void eq(string path, string? e, string? a) { if (!string.Equals(e ?? "", a ?? "", StringComparison.Ordinal)) diffs.Add($"{path}: expected {e ?? "-"}, got {a ?? "-"}"); }

		eq("outcome", expected.Outcome, actual.Outcome);
		eq("clarify", expected.Clarify?.Code, actual.Clarify?.Code);
		eq("unsupported", expected.Unsupported?.Code, actual.Unsupported?.Code);

		var expectedSteps = expected.Steps ?? Array.Empty<AskStep>();
		var actualSteps = actual.Steps ?? Array.Empty<AskStep>();
		// When the step counts differ, only the shared leading steps are compared, so missing or
		// extra steps appear only in this line.
		eq("steps", expectedSteps.Count.ToString(), actualSteps.Count.ToString());
		for (var i = 0; i < Math.Min(expectedSteps.Count, actualSteps.Count); i++)
		{
			var e = expectedSteps[i];
			var a = actualSteps[i];
			var p = $"step{i + 1}.";
			eq(p + "dataset", e.Dataset, a.Dataset);
			// If exactly ["default"] is expected, any actual list containing "default" passes;
			// otherwise the measures must match as an order-free set.
			if (!e.Measures.SequenceEqual(new[] { "default" }))
			{
				eq(p + "measures", Set(e.Measures), Set(a.Measures));
			}
			else if (!a.Measures.Contains("default"))
			{
				eq(p + "measures", "default", Set(a.Measures));
			}

			// groupBy keeps its given order, so unlike measures and filters its order counts.
			eq(p + "groupBy", string.Join(",", e.GroupBy ?? Array.Empty<string>()), string.Join(",", a.GroupBy ?? Array.Empty<string>()));
			eq(p + "filters", Set((e.Filters ?? Array.Empty<AskFilter>()).Select(Filter)), Set((a.Filters ?? Array.Empty<AskFilter>()).Select(Filter)));
			eq(p + "period", Period(e), Period(a));
			eq(p + "compare", e.Compare?.Token, a.Compare?.Token);
			eq(p + "sort", e.Sort == null ? null : e.Sort.By + " " + e.Sort.Dir, a.Sort == null ? null : a.Sort.By + " " + a.Sort.Dir);
			eq(p + "limit", e.Limit?.ToString(), a.Limit?.ToString());
			eq(p + "export", e.Export, a.Export);
		}

		eq("compose", Compose(expected.Compose), Compose(actual.Compose));
		return diffs;
	}

	private static string Set(IEnumerable<string> values) => string.Join(",", values.OrderBy(v => v, StringComparer.Ordinal));

	/// <summary>
	/// Uses the first source present in the order mention, values, value, fromStep, contextRef;
	/// mention parts are normalised by Text and sorted, so "B|a" and "A|b" both give "m:a|b".
	/// </summary>
	private static string Filter(AskFilter f)
	{
		string value;
		if (f.Mention != null)
		{
			value = "m:" + string.Join("|", f.Mention.Split('|').Select(Text).OrderBy(x => x, StringComparer.Ordinal));
		}
		else if (f.Values != null)
		{
			value = "v:" + string.Join("|", f.Values.Select(Text).OrderBy(x => x, StringComparer.Ordinal));
		}
		else if (f.Value != null)
		{
			// Shares the "v:" prefix with values, so a one-entry values list can match a single
			// value.
			value = "v:" + Json(f.Value.Value);
		}
		else
		{
			value = f.FromStep != null ? "from:" + f.FromStep : f.ContextRef != null ? "ctx:" + f.ContextRef : "";
		}

		var op = f.Op == "in" && !value.Contains('|') ? "eq" : f.Op; /* "in" with one alternative is "eq" */
		return $"{f.Field} {op} {value}";
	}

	/// <summary>
	/// Dividing the decimal by one with 28 decimal places drops trailing zeros, so 500 and 500.00
	/// both print "500"; other kinds compare by raw JSON.
	/// </summary>
	private static string Json(JsonElement v) => v.ValueKind switch
	{
		JsonValueKind.String => Text(v.GetString() ?? ""),
		JsonValueKind.Number => (v.GetDecimal() / 1.0000000000000000000000000000m)
			.ToString(System.Globalization.CultureInfo.InvariantCulture),
		_ => v.GetRawText(),
	};

	/// <summary>
	/// Example: " Ram's  Store " becomes "ram s store".
	/// </summary>
	public static string Text(string value) => Regex.Replace(value.Trim().ToLowerInvariant(), @"[\s'’]+", " ");

	/// <summary>
	/// Appends whichever of month, year, day and n are set, tagged m, y, d and n, then raw From and
	/// To; the default token depends on whether a party, supplier or item filter uses eq.
	/// </summary>
	private static string? Period(AskStep step)
	{
		/*
		 * An absent period grades as the resolver's own default for the dataset,
		 * not as nothing.
		 */
		var p = step.Period?.Token ?? PeriodResolver.DefaultToken(step.Dataset, (step.Filters ?? Array.Empty<AskFilter>()).Any(f => f.Field is "party" or "supplier" && f.Op == "eq"), (step.Filters ?? Array.Empty<AskFilter>()).Any(f => f.Field == "item" && f.Op == "eq"));
		return $"{p}{(step.Period?.Month is { } mo ? $" m{mo}" : "")}{(step.Period?.Year is { } y ? $" y{y}" : "")}{(step.Period?.Day is { } d ? $" d{d}" : "")}{(step.Period?.N is { } n ? $" n{n}" : "")}{(step.Period?.From != null ? " " + step.Period.From : "")}{(step.Period?.To != null ? " " + step.Period.To : "")}";
	}

	private static string? Compose(AskCompose? c) => c == null ? null : $"{c.Op}({string.Join(",", c.Of)}){(c.Keep != null ? " " + c.Keep : "")}";
}
