/*
 * Turns the results of answered questions, the plans behind them and the pipeline's reason codes
 * into plain words for a shop owner. Card builds a display card from one step result: it either
 * gives a one-line reason why the step has no answer, or collects headline totals, a comparison,
 * text details, notes, rows and a footer. Lines reads that card back as spoken sentences in the
 * same order, and Step runs both in turn. Label, Value and the lookup sets behind them name and
 * format every figure, so a card and its spoken form always use the same wording. Describe and
 * Reading turn a plan into a sentence, and Doubts, Compose, Clarify and Unsupported turn codes
 * into messages. Nothing is stored between calls; the only state is the read-only tables, so the
 * methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using Meltedex.Billing.Contracts;


namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// Every member is static and depends only on its arguments and the read-only sets below. Giving a
/// new measure a name means adding it to Label; giving it a format other than rupees means adding
/// it to Counts, Quantities or Percent as well.
/// </summary>
public static class AskText
{
    /// <summary>What to CALL a measure in a sentence. A token nobody has named yet
    /// reads out in words rather than as camelCase code, so a new measure is still
    /// legible before anyone thought about how it should be said.</summary>
    public static string Label(string measure) => measure switch
    {
        "billCount" => "Bills",
        "noteCount" => "Notes",
        "count" => "Entries",
        "documentCount" => "Documents",
        "itemCount" => "Items",
        "partyCount" => "Parties",
        "taxableValue" => "Taxable value",
        "taxAmount" => "Tax",
        "grossAmount" => "Gross (incl. GST)",
        "returnsAmount" => "Returns",
        "netAmount" => "Net",
        "netTaxableValue" => "Net taxable",
        "netTaxAmount" => "Net tax",
        "returnsTaxableValue" => "Returns taxable",
        "returnsTaxAmount" => "Returns tax",
        "receivedAtBill" => "Received at bill",
        "paidAtBill" => "Paid at bill",
        "dueAmount" => "Due now",
        "avgBillValue" => "Average bill",
        "itcAmount" => "Input tax credit",
        "quantity" => "Quantity",
        "lineTotal" => "Line total",
        // The honest name. The figure is revenue minus what the items sold are
        // worth at their CURRENT purchase rate - it is not a profit anyone's
        // books recorded, so do not call this "profit" where a sentence could
        // be read as the firm's P&L.
        "estimatedGrossProfit" => "Gross profit (estimated at current purchase rates)",
        "avgRate" => "Average rate",
        "lastPurchase" => "Last purchase rate",
        "amount" => "Amount",
        "voucherAmount" => "By voucher",
        "atBillAmount" => "Collected on bills",
        "gstItc" => "GST credit",
        "unpaid" => "Unpaid",
        "balance" => "Balance",
        "overdueAmount" => "Overdue",
        "oldestDays" => "Oldest (days)",
        "opening" => "Opening",
        "debit" => "Debit",
        "credit" => "Credit",
        "closing" => "Closing",
        "value" => "Value (at purchase rate)",
        "reorderLevel" => "Reorder level",
        "daysOfCover" => "Days of cover",
        "qtyIn" => "In",
        "qtyOut" => "Out",
        "net" => "Net",
        "saleRate" => "Sale rate",
        "purchaseRate" => "Purchase rate",
        "mrp" => "MRP",
        "gstRate" => "GST",
        "stock" => "Stock",
        "stockValue" => "Stock value",
        "lastSale" => "Last sale rate",
        "openBills" => "Open bills",
        "creditDays" => "Credit days",
        "lastBill" => "Last bill",
        "batches" => "Batches in stock",
        "outputTax" => "Output tax",
        "itc" => "Input tax credit",
        "payable" => "GST payable",
        "carryForward" => "Credit carried forward",
        "taxable" => "Taxable value",
        "cgst" => "CGST",
        "sgst" => "SGST",
        "igst" => "IGST",
        "cess" => "Cess",
        "grossProfit" => "Gross profit (estimate)",
        "netProfit" => "Net profit (estimate)",
        "salesByTender" => "Sales",
        // Money collected by voucher - said as such, so it is not read as every
        // rupee that came in.
        "receipts" => "Money received (vouchers)",
        "payments" => "Money paid",
        "expenses" => "Expenses",
        // What the books say should be in hand, not a count of the drawer.
        "cashExpected" => "Cash in hand (books)",
        _ => Words(measure),
    };

    /// One number as it is read out. A tax RATE is a percentage to two places,
    /// a quantity to three, a count to a whole number - and an absent value is
    /// said to be absent, not printed as zero, which would assert that nothing
    /// is known.
    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    /// A count of things, not of rupees - so no trailing zeros ("12 bills",
    /// "5 documents"), where "12.00 bills" reads as if a bill could be a
    /// fraction. Kept next to the measure names above so a measure added there
    /// has to be classified HERE before it renders: the default is rupees,
    /// which is right for every amount and wrong for a count.
    private static readonly HashSet<string> Counts = new(StringComparer.Ordinal)
    {
        "billCount", "noteCount", "count", "itemCount", "partyCount", "openBills",
        "batches", "oldestDays", "creditDays", "documentCount",
    };

    /// <summary>
    /// Quantities are grouped and keep up to three decimals, with no currency sign. For example
    /// 1234.5 reads "1,234.5" and 2.125 reads "2.125", so weights and fractional units survive and
    /// whole stock counts show no ".000".
    /// </summary>
    private static readonly HashSet<string> Quantities = new(StringComparer.Ordinal)
    {
        "quantity", "freeQuantity", "qtyIn", "qtyOut", "net", "stock", "reorderLevel",
        "soldLast30Days", "daysOfCover",
    };
    /// <summary>
    /// A rate is written as the number followed by a percent sign, with up to two decimals: 18
    /// reads "18%" and 12.5 reads "12.5%".
    /// </summary>
    private static readonly HashSet<string> Percent = new(StringComparer.Ordinal) { "gstRate" };

    /// <summary>Text members of a row that are shown beside its figures.</summary>
    private static readonly HashSet<string> TextFields = new(StringComparer.Ordinal)
    {
        "expiry", "phone", "city", "gstin", "unit", "direction", "documentType", "documentDate", "partyName",
    };

    /// <summary>Figures that belong to a statement as a whole, never to one row.</summary>
    private static readonly HashSet<string> StatementOnly = new(StringComparer.Ordinal) { "opening", "closing" };

    /// <summary>
    /// Formats one figure for a given measure name. A missing value is checked first. After that
    /// the sets are tried in a fixed order, counts, then quantities, then percentages, and anything
    /// left over falls through to rupees.
    /// </summary>
    public static string Value(string measure, decimal? value)
    {
        // A null figure becomes words rather than zero, so "Tax not recorded" never passes for
        // "Tax ₹0.00".
        if (value is null) return "not recorded";
        var v = value.Value;
        // "0.##" drops trailing zeros, so a count of 12.00 reads "12". It keeps up to two decimals
        // if a count is ever fractional, and it adds no grouping separators.
        if (Counts.Contains(measure)) return v.ToString("0.##", India);
        // For example, 1234.5 becomes "1,234.5" and 3 stays "3".
        if (Quantities.Contains(measure)) return v.ToString("#,##0.###", India);
        if (Percent.Contains(measure)) return v.ToString("0.##", India) + "%";
        // This is the default for every measure not listed above. It always shows two decimals
        // after the rupee sign, so 1234.5 becomes "₹1,234.50" and 0 becomes "₹0.00".
        return "₹" + v.ToString("#,##0.00", India);
    }
    /// <summary>A date for a card's header, in the words a person uses rather than
    /// the form the table stores it in.</summary>
    private static string Day(DateTime d) => d.ToString("d MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>How a resolved period reads back - the same phrasing for every
    /// surface, so what a card is titled and what it is spoken in cannot drift.
    /// A single date is shown as that date, not as the range it was resolved into.</summary>
    private static string Period(AskResolvedPeriod p)
    {
        // With no period the result is empty, and Spaced then adds nothing, so a title reads
        // "Stock" rather than "Stock " with a trailing space.
        if (p == null) return "";
        // A point-in-time period wins over any From and To it may also carry. Balances and stock
        // read "as of" a day, not across a range.
        if (p.AsOf is DateTime at) return "as of " + Day(at);
        // A range that starts and ends on the same day collapses to "on" that day; otherwise both
        // ends are spelled out in the day, short month, year format that Day uses.
        return p.From == p.To ? "on " + Day(p.From) : "from " + Day(p.From) + " to " + Day(p.To);
    }

    /// <summary>"Label (period)" without the gap when there is no period - the
    /// rule the spoken and the plain-text card had each applied separately.</summary>
    private static string Spaced(string period) => period.Length == 0 ? "" : " " + period;

    /// <summary>How one step READS: its totals as the list the printed sheet uses,
    /// then every row, resolved to names. This is the step AFTER ranking and
    /// sorting and trimming - the same step that printed and spoke its answer -
    /// so a card can never summarise a step it could not itself be rendered from.
    ///
    /// Rows carry their own keys alongside the names: opening a bill, party or
    /// item needs the record an action acts on - see AskFollowUps.</summary>
    public static AskCard Card(AskStepResult s)
    {
        // The dataset name is worked out before any status check, so even a message-only card from
        // Skip carries a title. Skip is the local function at the end of this method: it returns a
        // card with a message, no figures, and the step's Choices, which is what lets Lines list
        // the candidates for a NeedsChoice step.
        var name = Dataset(s.Dataset);
        if (s.Status == AskStepStatus.Denied)
            return Skip("your login is not allowed to see this.");
        if (s.Status == AskStepStatus.NotRun)
            return Skip("not shown, because the step it depends on was not answered.");
        if (s.Status == AskStepStatus.NotSupportedYet)
            return Skip("Ask Meltedex cannot answer this yet.");
        if (s.Status == AskStepStatus.NotFound)
            return Skip("no record matches " + string.Join(", ",
                (s.Choices ?? System.Array.Empty<AskEntityResolution>()).Select(c => $"\"{c.Mention}\"")) + ".");
        if (s.Status == AskStepStatus.NeedsChoice) return Skip("which one do you mean?");
        // Only this status passes the period on to the message card, so the listener knows which
        // span was not covered. The before_cloud_history code gets its own reason; every other
        // code gets the general one.
        if (s.Status == AskStepStatus.Unavailable)
            return Skip("not available - " + (s.Code == "before_cloud_history"
                ? "the cloud copy of your books starts later; earlier figures are on the desktop."
                : "these books do not cover that period."), Period(s.Period));
        if (s.Status == AskStepStatus.Refused)
        {
            // Maps the pipeline's refusal code to a reason. Any code not listed falls back to the
            // generic sentence, so a new code shows a readable message rather than the raw code.
            var why = s.Code switch
            {
                "too_many_rows" or "too_many_groups" => "too much to read at once - narrow the period or add a filter.",
                // Stock has no date column, so a stock question gets today's
                // figure whatever period it named. Saying so beats a totals row
                // that looks like it answered.
                "only_current_state_recorded" => "batch quantities are recorded only as they stand today.",
                // Typed text validated at the narrowing seam (a February 30, or
                // bills asked for between two dates the wrong way round) - said
                // as such rather than collapsed into a generic "not available".
                "invalid_date" => "that date does not exist.",
                "invalid_range" => "the start of that period is after its end.",
                "future_period" => "that period has not happened yet.",
                "gst_not_regular" => "your firm was not under the regular GST scheme in that period, so there is no output tax or input credit to work out. A composition levy is on the GST screens.",
                _ => "this request cannot be answered.",
            };
            return Skip(why);
        }
        // Keeps the requested measures that have a total, without duplicates and in the order
        // asked. A measure that is not a text field is always kept. A text field name is kept only
        // when it has no text entry and its total is not null; otherwise it is shown among the
        // details or row texts instead.
        var measures = (s.Measures ?? System.Array.Empty<string>())
            .Where(m => s.Totals.ContainsKey(m)
                && ((!(s.Texts?.ContainsKey(m) ?? false) && s.Totals[m] is not null) || !TextFields.Contains(m)))
            .Distinct().ToList();
        // Opening and closing belong to the statement as a whole, so they are
        // left out of the per-row figures below.
        var perRow = measures.Where(m => !StatementOnly.Contains(m)).ToList();
        // Headline figures are every kept measure, including opening and closing, except those the
        // step marks as row-only. Those appear only inside rows, where a summed total would mean
        // nothing.
        var totals = measures.Where(m => !(s.RowOnly?.Contains(m) ?? false)).Select(m => new AskFigure(Label(m), Value(m, s.Totals[m]))).ToList();
        var prev = s.PreviousTotals;
        // A comparison list is built only when the step has both previous totals and a comparison
        // period. It uses the same measure order as the headline, limited to the measures the
        // previous totals contain, so the two lists line up figure by figure.
        var compare = prev is null || s.Period?.Compare is null ? new List<AskFigure>()
            : measures.Where(prev.ContainsKey).Select(m => new AskFigure(Label(m), Value(m, prev[m]))).ToList();
        // Text details that belong to the whole step. Entries whose key ends in ".key" are record
        // identifiers and are never shown, and row-only texts are left to the rows. Labels and
        // values go through Text and TextValue, so dates and the direction read in words.
        var details = (s.Texts ?? new Dictionary<string, string>())
            .Where(t => !t.Key.EndsWith(".key", StringComparison.Ordinal) && !(s.RowOnly?.Contains(t.Key) ?? false))
            .Select(t => new AskFigure(Text(t.Key), TextValue(t.Key, t.Value))).ToList();
        // Notes are added in a fixed order: the estimate caveat, an unavailable comparison period,
        // cancelled documents, then figures outside the groups. Lines speaks them in this same
        // order.
        var notes = new List<string>();
        var caveat = Caveat(s.Dataset);
        if (caveat != null) notes.Add(caveat);
        // The note is added only when the comparison period is wholly unavailable. A partly
        // covered comparison still shows its figures without a warning.
        if (s.Period?.Compare is { } others && others.FullyUnavailable)
            notes.Add("The comparison period is not available in these books.");
        // Cancelled documents are left out of the totals but reported. The amount is always
        // formatted as rupees, for example "Cancelled (not included): 3 for ₹1,250.00."
        if (s.Cancelled is { } cancelled) notes.Add($"Cancelled (not included): {cancelled.Count} for {Value("amount", cancelled.Amount)}.");
        // The measures a grouped step placed in no row, with their whole-report
        // totals. Comparison figures are tied to no group at all and stay in
        // their own list.
        var beside = s.Ungrouped;
        // Lists the ungrouped measures in the card's measure order, each with its label and
        // formatted value.
        if (beside != null) notes.Add("Not in any row above: " + string.Join(", ",
            measures.Where(beside.ContainsKey).Select(m => $"{Label(m)} {Value(m, beside[m])}")));
        // Each row's labels follow the group columns in order, using the display name when there
        // is one and the raw key otherwise. The row's figures are the per-row measures it has,
        // followed by its named text fields. A row change of 150 on a rupee primary reads
        // "+₹150.00"; a negative change gets no plus, because the formatted number already carries
        // its minus sign. Each row also gets one follow-up per group column from AskFollowUps.For,
        // built from that row's key and name.
        var groups = s.GroupBy ?? System.Array.Empty<string>();
        // Every member, in the same order the sheet prints them, and the keys
        // that make a row openable. A member with no name falls back to its key.
        var rows = (s.Rows ?? System.Array.Empty<AskRow>()).Select(row => new AskCardRow(
            groups.Select(g => row.Labels.GetValueOrDefault(g) ?? row.Keys[g]).ToList(),
            row.Tags,
            perRow.Where(row.Values.ContainsKey).Select(m => new AskFigure(Label(m), Value(m, row.Values[m])))
                // A TEXT member of a row - party, direction, city - must reach
                // the speak card too, mirroring what the plain-text card writes
                // per row. Keys (bill id, ledger id) stay withheld.
                .Concat(
                    (row.Texts ?? new Dictionary<string, string>())
                    .Where(t => AskText.TextFields.Contains(t.Key) && t.Value != null)
                    .Select(t => new AskFigure(Text(t.Key), TextValue(t.Key, t.Value)))
                ).ToList(),
            // The sign comes from the row's own VALUE, not from the label it was
            // ranked under (a statement "falling" is a negative closing), and the
            // figure is the PRIMARY measure while the label may be another.
            row.Change is { } change ? (change >= 0 ? "+" : "") + Value(s.Primary, change) : null,
            // One refinement drill per GROUP column.
            groups.Select(g => AskFollowUps.For(s.Dataset, g, row.Keys[g],
                row.Labels.GetValueOrDefault(g) ?? row.Keys[g])).ToList())).ToList();
        var footer = new List<string>();
        // The column headings are every distinct figure label that appears in any row, in the
        // order first met. This includes text labels such as Party, so the headings match what the
        // rows actually show.
        var shown = rows.SelectMany(r => r.Figures.Select(f => f.Label)).Distinct().ToList();
        // Rows may have been trimmed by a limit while the totals were not. With 10 rows shown out
        // of 37 the footer says so, and adds that the totals above cover all 37.
        if (s.TotalRows > rows.Count) footer.Add($"Showing {rows.Count} of {s.TotalRows} - the figures above include all {s.TotalRows}.");
        // Measures hidden by permission are named through Label, so the listener knows which
        // figures were left out, not just that some were.
        if ((s.Withheld?.Count ?? 0) > 0) footer.Add("Not shown for your login: " + string.Join(", ", s.Withheld.Select(Label)) + ".");
        // Addresses the STEP and carries its period, so a card opened among
        // many still renders its OWN step - never the newest answer.
        return new AskCard(s.StepId, name, Period(s.Period), s.Status, null, totals,
            s.Period?.Compare is { } comparePeriod ? Period(comparePeriod) : null, compare, details, notes,
            groups.Select(Words).ToList(), shown, rows, footer, Array.Empty<AskEntityResolution>());

        // A card that carries only a message - a step that was not answered.
        AskCard Skip(string message, string period = "") => new AskCard(s.StepId, name, period, s.Status, message,
            Array.Empty<AskFigure>(), null, Array.Empty<AskFigure>(), Array.Empty<AskFigure>(), Array.Empty<string>(),
            Array.Empty<string>(), Array.Empty<string>(), Array.Empty<AskCardRow>(), Array.Empty<string>(),
            s.Choices ?? Array.Empty<AskEntityResolution>());
    }

    /// <summary>The one result that is labelled an estimate, by dataset - the
    /// table is where it is written, so the chat card, the printed sheet, the
    /// SMS and the spoken answer all carry it.</summary>
    public static string Caveat(string dataset) => dataset switch
    {
        "profitLoss" => "Estimate using current purchase rates. May differ from the accounting reports because opening stock is treated differently. Reconcile differences before using this for final accounts.",
        _ => null,
    };

    /// <summary>The spoken form of a card - no sigils, nothing read out as
    /// punctuation, the same text a printed sheet would say.</summary>
    public static IEnumerable<string> Lines(AskCard card)
    {
        // A card waiting for a choice says only what needs choosing and nothing else.
        if (card.Status == AskStepStatus.NeedsChoice)
        {
            // One line per ambiguous mention. The candidates are separated by " / ", and a
            // candidate's detail is added in brackets when it is not empty. If 12 records matched
            // but 5 are listed, the line ends with " - showing 5 of 12".
            foreach (var choice in card.Choices)
                yield return $"Which \"{choice.Mention}\"? " + string.Join(" / ", choice.Candidates.Select(c => c.Detail is { Length: > 0 } d ? $"{c.Name} ({d})" : c.Name))
                    + (choice.Total > choice.Candidates.Count ? $" - showing {choice.Candidates.Count} of {choice.Total}" : "");
            yield break;
        }
        // A message card from Skip becomes a single line, its title and period followed by the
        // reason. Nothing else on the card is spoken.
        if (card.Message != null) { yield return card.Title + Spaced(card.Period) + ": " + card.Message; yield break; }
        // The headline line is always spoken for an answered card, even when it has no figures, in
        // which case it ends with the colon.
        yield return card.Title + Spaced(card.Period) + ": " + string.Join(", ", card.Figures.Select(f => f.Label + " " + f.Value));
        // The comparison figures, then the work behind the answer - the
        // breakdown and warnings - then the rows and what was left out of them.
        // All of it spoken, in the same order and with the same words the
        // printed sheet uses, so listening instead of reading loses nothing.
        if (card.ComparePeriod is { } comparePeriod && card.Compare.Count > 0)
            yield return "Compared with" + Spaced(comparePeriod) + ": " + string.Join(", ", card.Compare.Select(f => f.Label + " " + f.Value));
        // Details and notes are spoken one per line, after the headline and comparison and before
        // the rows, which is the same order the printed sheet uses.
        foreach (var f in card.Details) yield return f.Label + ": " + f.Value;
        foreach (var note in card.Notes) yield return note;
        // Each row line is indented two spaces. Its labels are joined by " / ", tags go in square
        // brackets only when there are some, and the change goes in brackets at the end only when
        // the row has one.
        foreach (var r in card.Rows)
            yield return "  " + string.Join(" / ", r.Labels) + (r.Tags.Count > 0 ? " [" + string.Join(", ", r.Tags) + "]" : "") + ": "
                + string.Join(", ", r.Figures.Select(f => f.Label + " " + f.Value)) + (r.Change != null ? " (change " + r.Change + ")" : "");
        // The footer comes last, so trimming and withheld notices follow the rows they describe.
        foreach (var line in card.Footer) yield return line;
    }

    /// <summary>One step read out in the same words its card uses. For the
    /// single-step case the card IS the answer; multi-step composition needs a
    /// renderer that knows how to combine kinds, and is added then - not by
    /// teaching the card to guess.</summary>
    public static IEnumerable<string> Step(AskStepResult s) => Lines(Card(s));

    /// <summary>A labelled value in business words, so a field name never reaches
    /// the screen as it is stored.</summary>
    private static string Text(string key) => key switch
    {
        "direction" => "Direction",
        "phone" => "Phone",
        "city" => "City",
        "gstin" => "GSTIN",
        "unit" => "Unit",
        "expiry" => "Expiry",
        "documentType" => "Type",
        "documentDate" => "Date",
        "partyName" => "Party",
        _ => key.EndsWith(".date", StringComparison.Ordinal)
            ? Label(key[..^5]) + " - date"
            : key.Contains('.')
            ? Label(key.Split('.')[0]) + " - " + key.Split('.')[1]
            : key,
    };

    /// <summary>
    /// Formats one text value for display, using its key to decide whether it needs rewording.
    /// </summary>
    private static string TextValue(string key, string value)
    {
        // A missing text reads "not saved", kept apart from Value's "not recorded", which is used
        // for missing numbers.
        if (value is null) return "not saved";
        // Only an exact yyyy-MM-dd string under a date key is reworded. Any other string, or a
        // date that fails to parse, is shown as it is.
        if ((key.EndsWith(".date", StringComparison.Ordinal) || key == "documentDate")
            && DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return Day(d); // "2026-04-20", which nobody reads as a date
        // "receivable" and "payable" are how a statement's direction is stored;
        // said here as who owes whom. Any other value is already plain English.
        return key == "direction" ? value switch { "receivable" => "They owe you", "payable" => "You owe them", _ => value } : value;
    }

    /// <summary>A camelCase or snake_case token in words: "netAmount" -> "Net amount".</summary>
    public static string Words(string camel)
    {
        // Underscores become spaces, and a space is put before each capital that follows a
        // lowercase letter or digit; the whole result is then lowercased. For example "due_date"
        // reads "due date" and "qtyIn" reads "qty in".
        var spaced = Regex.Replace(camel.Replace('_', ' '), "(?<=[a-z0-9])([A-Z])", " $1").ToLowerInvariant();
        // Only the first character is capitalised back. An empty token returns empty instead of
        // failing on the index.
        return spaced.Length == 0 ? spaced : char.ToUpperInvariant(spaced[0]) + spaced[1..];
    }

    /// <summary>A plan in one plain sentence - what an accountant asks in a ticket
    /// instead of a JSON file. <paramref name="context"/> names a deferred
    /// question's referents ("the bills in step 1" is useless to anyone else).</summary>
    public static string Describe(AskPlan plan, AskContext context = null) => Describe(plan, context, true);

    /// <summary>A plan in the asker's own words - what sits under the answer, not
    /// what built it. No dataset name and no period (the card's title already
    /// carries the period). A step that is nothing but its dataset says nothing
    /// and is dropped entirely.</summary>
    public static string Reading(AskPlan plan, AskContext context = null) => Describe(plan, context, false);

    /// <summary>
    /// Shared by Describe and Reading. Each step becomes one phrase, and phrases are joined with ";
    /// then ". In the full form every step starts with its dataset name and includes its period. In
    /// the reading form a step with no parts becomes an empty string and is filtered out, so it
    /// leaves no stray "; then ".
    /// </summary>
    private static string Describe(AskPlan plan, AskContext context, bool withDatasetAndPeriod) =>
        string.Join("; then ", (plan.Steps ?? System.Array.Empty<AskStep>()).Select(step =>
        {
            var parts = new List<string>();
            // The "default" measure stands for the dataset's own figure and is not named. A step
            // with only that measure adds no measure words.
            var measures = step.Measures.Where(m => m != "default").Select(Label).ToList();
            if (measures.Count > 0) parts.Add(string.Join(", ", measures));
            // Group columns are written in lowercase words joined by "and", for example "by party
            // and month".
            if (step.GroupBy is { Count: > 0 } groups) parts.Add("by " + string.Join(" and ", groups.Select(g => Words(g).ToLowerInvariant())));
            foreach (var f in step.Filters ?? System.Array.Empty<AskFilter>())
            {
                // A filter on the dataset's own name reads without repeating it.
                if (f.Field == step.Dataset)
                {
                    // Filter returns the field words, a space, then the rest. Cutting that many
                    // characters leaves only the operator and value, so a sales filter on "cash"
                    // reads "cash", not "sales cash".
                    var said = Filter(f, context);
                    var skip = Words(f.Field).Length + 1;
                    parts.Add(said.Substring(skip, said.Length - skip));
                }
                else
                    parts.Add(Filter(f, context));
            }
            // The period appears only in the full form. In the reading form the card title already
            // states it.
            if (withDatasetAndPeriod && step.Period is { } period) parts.Add(PeriodWords(period));
            if (step.Compare is { } cmp) parts.Add("compared with " + Words(cmp.Token).ToLowerInvariant());
            // A limit with a sort reads as a ranking: "asc" gives "bottom" and any other direction
            // gives "top", for example "top 5 by net". A limit with no sort reads "first 5". A
            // sort without a limit reads "sorted by".
            if (step.Limit is { } n) parts.Add(step.Sort is { } srt ? $"{(srt.Dir == "asc" ? "bottom" : "top")} {n} by {Label(srt.By).ToLowerInvariant()}" : $"first {n}");
            else if (step.Sort is { } s) parts.Add("sorted by " + Label(s.By).ToLowerInvariant());
            return withDatasetAndPeriod
                ? Dataset(step.Dataset) + (parts.Count > 0 ? ": " + string.Join(", ", parts) : "")
                : string.Join(", ", parts);
        }).Where(x => withDatasetAndPeriod || x.Length > 0));

    /// <summary>
    /// Turns one filter into "field, operator, value" in lowercase words, for example an amount
    /// filter with gt and 5000 reads "amount more than 5000".
    /// </summary>
    private static string Filter(AskFilter f, AskContext context)
    {
        var field = Words(f.Field).ToLowerInvariant();
        // A true/false filter reads as the field on its own or with "not". True with eq gives the
        // plain field, true with ne gives "not field", false with eq gives "not field", and false
        // with ne gives the plain field.
        if (f.Value is { } raw && raw.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return raw.ValueKind == JsonValueKind.True != (f.Op != "ne") ? "not " + field : field;
        // The value comes from the first source present, in this order: the typed mention
        // (pipe-separated, trimmed, empty parts dropped), the value list, the single value, the
        // names behind a context handle, and finally a reference to an earlier step. "a|b" reads
        // "a or b". A handle with no names in the context reads "the one before".
        var value = f.Mention != null ? string.Join(" or ", f.Mention.Split('|', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
            : f.Values is { } many ? string.Join(" or ", many)
            : f.Value is { } v ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString())
            : f.ContextRef is { } handle ? string.Join(" or ", context?.Handles.GetValueOrDefault(handle)?.DisplayNames ?? new[] { "the one before" })
            : f.FromStep != null ? "those in step " + f.FromStep
            : "";
        // Any operator not listed, including equality, adds no word, so an equality filter reads
        // just "field value".
        var word = f.Op switch
        {
            "ne" => "not ",
            "gt" => "more than ",
            "gte" => "at least ",
            "lt" => "less than ",
            "lte" => "at most ",
            "contains" => "containing ",
            _ => "",
        };
        return $"{field} {word}{value}";
    }

    /// <summary>
    /// Some tokens print their stored fields as they are: as_of and range use From and To without
    /// reformatting, and fy uses Year. Any unknown token falls back to Words.
    /// </summary>
    private static string PeriodWords(AskPeriod p) => p.Token switch
    {
        "this_fy" => "this financial year",
        "last_fy" => "last financial year",
        "fy" => $"financial year {p.Year}",
        "as_of_today" => "as of today",
        "as_of" => "as of " + p.From,
        "all_history" => "all history",
        "last_n_days" => $"last {p.N} days",
        "month" => $"{Month(p.Month)} {p.Year}".Trim(),
        "date" => $"{p.Day} {Month(p.Month)} {p.Year}".Trim(),
        "range" => "from " + p.From + " to " + p.To,
        _ => Words(p.Token).ToLowerInvariant(),
    };

    /// <summary>
    /// A missing or out-of-range month gives an empty string. The Trim calls in PeriodWords then
    /// remove the leftover space, so a month period with no month reads as the year alone.
    /// </summary>
    private static string Month(int? month) => month is >= 1 and <= 12 ? System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(month.Value) : "";

    /// <summary>What was LEFT OUT of an answer, said without leaking plumbing.
    ///
    /// Ask Meltedex is additive - an unfamiliar word costs that one word, not the
    /// whole question - and that promise is only kept if the asker SEES what was
    /// skipped. A silent "? last month" read as a complete answer to a question
    /// that carried half of what was meant, which is worse than an error: the
    /// person has no reason to ask again. So: say what was not used, in the
    /// vocabulary they would recognise, and never echo an internal reason code
    /// ("unknown_stat", "no_eligible_patterns") or a token name.</summary>
    public static string Doubts(IReadOnlyList<string> unhandled)
    {
        // Plain words from the question are entries with no underscore and no "name:" prefix.
        // Entries containing underscores are treated as internal codes and are never repeated back
        // to the asker.
        var dropped = unhandled.Where(u => !u.Contains('_') && !u.StartsWith("name:", StringComparison.Ordinal)).ToList();
        // Removes the five-character "name:" prefix, so only the unmatched name itself is shown.
        var suggested = unhandled.Where(u => u.StartsWith("name:", StringComparison.Ordinal)).Select(u => u[5..]).ToList();
        var bits = new List<string>();
        if (dropped.Count > 0) bits.Add("Not used from your question: " + string.Join(", ", dropped) + ".");
        if (suggested.Count > 0) bits.Add("Not used: " + string.Join(", ", suggested) + ".");
        // If any entry was neither a plain word nor a name, that is, it was an internal code, this
        // single general sentence stands in for all of them. For input ["weekly", "name:X", "a_b"]
        // the result is the "Not used from your question" sentence, then the "Not used" sentence,
        // then this one.
        if (dropped.Count + suggested.Count < unhandled.Count) bits.Add("Part of the question could not be checked.");
        // An empty list, or one that produced no sentence, returns null rather than an empty
        // string, so the caller can tell that nothing was left out.
        return bits.Count > 0 ? string.Join(" ", bits) : null;
    }

    /// <summary>A combined result in the asker's own words.</summary>
    public static string Compose(AskComposeResult c) => c.Status switch
    {
        "answered" when c.Rows is { } rows => rows.Count == 0 ? "None."
            : "Result: " + string.Join(", ", rows.Select(r => string.Join(" / ", r.Labels.Values))),
        "answered" when c.Percent is { } pct => $"{pct.ToString("0.##", India)}% ({Value("amount", c.Left)} of {Value("amount", c.Right)})",
        "answered" when c.Value is { } v => "Result: " + v.ToString("0.####", India),
        "withheld" => "Not combined: one of the figures is not shown for your login.",
        "not_run" => "Not combined: one of the figures could not be answered.",
        _ => "These results cannot be combined.",
    };

    /// <summary>The asker's own name for a dataset - what the per-step result and
    /// the combination reference it as.</summary>
    public static string Dataset(string name) => name switch
    {
        "sales" => "Sales",
        "salesLines" => "Items sold",
        "salesReturns" => "Sales returns",
        "purchases" => "Purchases",
        "purchaseLines" => "Items bought",
        "purchaseReturns" => "Purchase returns",
        "receipts" => "Money received",
        "payments" => "Money paid",
        "expenses" => "Expenses",
        "cashBank" => "Cash and bank",
        "outstanding" => "Dues",
        "partyStatement" => "Statement",
        "stock" => "Stock",
        "stockMovements" => "Stock movements",
        "batches" => "Batches",
        "item" => "Item",
        "party" => "Party",
        "documents" => "Documents",
        "gst" => "GST",
        "profitLoss" => "Profit and loss",
        "balances" => "Balances",
        "dayClose" => "Day close",
        _ => name,
    };

    /// <summary>One full sentence for every block reason, so an unanswerable
    /// request reads the same as every other message from the ask path - with
    /// no trailing "please" and no "coming soon" promise it cannot keep.</summary>
    public static string Clarify(string code) => code switch
    {
        "outstanding_direction" => "Do you mean money customers owe you, or money you owe suppliers?",
        "credit_or_unpaid" => "Bills sold on credit, or bills still unpaid?",
        "credit_or_unpaid_dated" => "Bills sold on credit in that period, or all bills still unpaid today? Showing only that period's bills that are still unpaid is not supported yet.",
        "money_in_vs_sales" => "Do you mean money received (collections), or sales?",
        "profit_meaning" => "Which profit: gross profit on items sold (estimated), or net profit after expenses?",
        "gst_period" => "For which period - this month, or last month?",
        "which_report" => "Which report - sales, purchases, expenses, dues or stock?",
        "which_document" => "Which bill - give its number, the party or the amount.",
        "which_ranking" => "Top what - customers, items or suppliers?",
        "which_party" => "Which party do you mean?",
        "invalid_date" => "That date does not exist - please check the day and month.",
        "invalid_range" => "The start of that period is after its end - please check the dates.",
        _ => "Could you say a little more?",
    };

    /// <summary>A REFUSAL, kept apart from a question (<see cref="Clarify"/>) for the
    /// same reason the pipeline marks it apart: these are requests Ask Meltedex will
    /// not take regardless of how they are asked, so "tell me which one you mean"
    /// would be the wrong advice and would invite a second try.</summary>
    public static string Unsupported(string code) => code switch
    {
        "write_action" => "Ask Meltedex only reads your books - it cannot change, cancel or send anything. Use the screen for that.",
        "forecast" => "Ask Meltedex reports what has happened; it does not predict.",
        "not_stored" => "Meltedex does not record that.",
        "raw_query" => "Ask in your own words - database queries are not accepted.",
        "other_firm" => "Ask Meltedex answers only for the firm that is open.",
        "too_long" => "That question is too long - please shorten it.",
        "unsupported_script" => "Please type in English or Roman Hinglish (for example: aaj ki sale).",
        "out_of_scope" => "That is outside your shop's books.",
        _ => "Ask Meltedex cannot answer that.",
    };
}
