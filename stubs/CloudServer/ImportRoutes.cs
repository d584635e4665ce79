/*
 * Stands in for the cloud server's master import and migration checklist: the start date, a
 * review session for an uploaded item, stock or party list (CSV text; other formats are refused),
 * the column mapping, the row pages, the save, which keeps the rows in memory, and the opening
 * totals worked out from what was saved and checked against the figures the person expects. The
 * wire shapes mirror the desktop's records of the same names.
 */
using System.Globalization;
using System.Text;
using Meltedex.Billing.Contracts.Json;
using static CloudServer.CloudStandIn;

namespace CloudServer;

internal static class ImportRoutes
{
    private const string Prefix = Meltedex.Billing.Contracts.MobileApiWire.Prefix + "/imports";

    private static readonly Dictionary<string, Dictionary<string, string>> Aliases = new()
    {
        ["items"] = new()
        {
            ["name"] = "item.name", ["item"] = "item.name", ["item name"] = "item.name", ["product name"] = "item.name",
            ["hsn"] = "item.hsn", ["hsn code"] = "item.hsn", ["hsn/sac"] = "item.hsn",
            ["sale price"] = "item.sellingPrice", ["selling price"] = "item.sellingPrice", ["rate"] = "item.sellingPrice",
            ["mrp"] = "item.mrp", ["purchase price"] = "item.purchasePrice", ["cost price"] = "item.purchasePrice",
            ["gst"] = "item.gstRate", ["gst rate"] = "item.gstRate", ["gst %"] = "item.gstRate",
            ["unit"] = "item.unit", ["uom"] = "item.unit",
            ["stock"] = "item.stock", ["opening stock"] = "item.stock", ["closing stock"] = "item.stock",
        },
        ["stock"] = new()
        {
            ["name"] = "item.name", ["item name"] = "item.name", ["stock item name"] = "item.name",
            ["stock"] = "item.stock", ["quantity"] = "item.stock", ["qty"] = "item.stock", ["closing stock"] = "item.stock",
            ["purchase price"] = "item.purchasePrice", ["cost price"] = "item.purchasePrice", ["rate"] = "item.purchasePrice",
        },
        ["parties"] = new()
        {
            ["name"] = "party.name", ["party"] = "party.name", ["party name"] = "party.name",
            ["customer name"] = "party.name", ["supplier name"] = "party.name",
            ["gstin"] = "party.gstin", ["gst no"] = "party.gstin", ["phone"] = "party.phone", ["mobile"] = "party.phone",
            ["type"] = "party.type", ["party type"] = "party.type", ["city"] = "party.city", ["address"] = "party.address",
        },
    };

    private static readonly HashSet<string> Numbers =
        ["item.sellingPrice", "item.mrp", "item.purchasePrice", "item.gstRate", "item.stock"];

    /// <summary>One uploaded list, open for review until it is saved or expires.</summary>
    internal sealed class Session
    {
        public required string Entity { get; init; }
        public required string[] Headers { get; init; }
        public required List<(int Row, string[] Cells)> Rows { get; init; }
        public required Dictionary<int, string> Targets { get; set; }
        public Dictionary<(int Row, string Target), string> Edits { get; } = new();
        public DateTimeOffset ExpiresAtUtc { get; } = DateTimeOffset.UtcNow.AddHours(1);
    }

    internal sealed class Migration
    {
        public DateOnly? StartDate { get; set; }
        public HashSet<string> Saved { get; } = [];
        public bool TotalsChecked { get; set; }
        public List<Dictionary<string, string>> Items { get; } = [];
        public List<Dictionary<string, string>> Parties { get; } = [];
        internal Review? LastReview { get; set; }
        public Dictionary<string, Session> Sessions { get; } = new(StringComparer.Ordinal);
    }

    // The wire shapes, as the desktop's records of the same names.
    private sealed record CloudImportStartMigration(DateOnly StartDate);
    private sealed record CloudImportMigrationPlan(DateOnly? StartDate, bool ItemsSaved, bool StockSaved, bool PartiesSaved,
        bool OutstandingSaved, bool LedgersSaved, bool TotalsChecked);
    internal sealed record Totals(decimal StockValue, decimal Receivables, decimal Payables, decimal TrialDebit,
        decimal TrialCredit, decimal UnpaidSales, decimal UnpaidPurchases);
    internal sealed record Expected(decimal StockValue, decimal Receivables, decimal Payables, decimal? TrialDebit = null,
        decimal? TrialCredit = null);
    internal sealed record Review(Expected Expected, Totals Actual, IReadOnlyList<string> Differences, DateTime CheckedAtUtc);
    private sealed record CloudImportTotalsView(Totals Actual, Review? LastReview);
    private sealed record CloudImportIssue(int Row, string? Field, string Message);
    private sealed record CloudImportPreviewRow(int SourceRow, Dictionary<string, string> Values);
    private sealed record CloudImportColumn(int SourceColumn, string SourceHeader, string NormalizedHeader, string Target);
    private sealed record CloudImportSummary(string Entity, int DataRows, int ValidRows, IReadOnlyList<CloudImportIssue> Issues,
        IReadOnlyList<CloudImportPreviewRow> Preview)
    {
        public int SkippedRows { get; init; }
        public int TotalAttentionRows { get; init; }
        public IReadOnlyList<CloudImportPreviewRow> AttentionRows { get; init; } = [];
        public IReadOnlyList<CloudImportColumn> Columns { get; init; } = [];
        public IReadOnlyList<string> AvailableTargets { get; init; } = [];
    }
    private sealed record CloudImportReview(string SessionToken, DateTimeOffset ExpiresAtUtc, CloudImportSummary Summary);
    private sealed record CloudImportHeaderMapping(int SourceColumn, string NormalizedHeader, string Target);
    private sealed record CloudImportMappingReview(string SessionToken, IReadOnlyList<CloudImportHeaderMapping> Mappings);
    private sealed record ImportRowQuery(string SessionToken, string Show = "all", string? Field = null, string? Search = null,
        int Page = 0, int PageSize = 50)
    {
        public bool RowNumbersOnly { get; init; }
    }
    private sealed record ImportRowIssue(string Field, string Message);
    private sealed record ImportGridRow(int SourceRow, IReadOnlyDictionary<string, string> Values, IReadOnlyList<ImportRowIssue> Issues,
        bool LeftOut);
    private sealed record ImportRowPageResult(int Total, int All, int NeedsFix, int Ready, int LeftOut,
        IReadOnlyDictionary<string, int> ProblemFields, IReadOnlyList<ImportGridRow>? Rows, IReadOnlyList<int> RowNumbers);
    private sealed record CloudImportCellEdit(int Row, string Field, string Value);
    private sealed record CloudImportSave(string SessionToken, IReadOnlyList<CloudImportCellEdit>? Edits, IReadOnlyList<int>? SkipRows)
    {
        public bool PreviewOnly { get; init; }
    }
    private sealed record CloudImportSaved(int Added, int Skipped, CloudImportSummary NeedsAttention);

    public static void Map(WebApplication app)
    {
        app.MapGet(Prefix + "/migration", (HttpContext context, CloudBook book) =>
            Guarded(context, book, m => Json(Plan(m))));
        app.MapPost(Prefix + "/migration", async (HttpContext context, CloudBook book) =>
        {
            var start = await ReadAsync<CloudImportStartMigration>(context.Request);
            return Guarded(context, book, m =>
            {
                if (start is null || start.StartDate < book.YearStart || start.StartDate > book.YearEnd)
                    return Error(409, "migration_date_invalid", "Choose a start date inside the firm's financial year.");
                m.StartDate = start.StartDate;
                return Json(Plan(m));
            });
        });
        app.MapGet(Prefix + "/totals", (HttpContext context, CloudBook book) =>
            Guarded(context, book, m => Json(new CloudImportTotalsView(Actual(m), m.LastReview))));
        app.MapPost(Prefix + "/totals", async (HttpContext context, CloudBook book) =>
        {
            var expected = await ReadAsync<Expected>(context.Request);
            return Guarded(context, book, m =>
            {
                if (expected is null) return Error(400, "invalid_request", "The figures could not be read.");
                var actual = Actual(m);
                var differences = new List<string>();
                void Compare(string what, decimal? want, decimal have)
                {
                    if (want is { } w && w != have) differences.Add($"{what}: expected {w:0.00}, found {have:0.00}");
                }
                Compare("Stock value", expected.StockValue, actual.StockValue);
                Compare("Receivables", expected.Receivables, actual.Receivables);
                Compare("Payables", expected.Payables, actual.Payables);
                Compare("Trial balance debit", expected.TrialDebit, actual.TrialDebit);
                Compare("Trial balance credit", expected.TrialCredit, actual.TrialCredit);
                m.LastReview = new Review(expected, actual, differences, DateTime.UtcNow);
                m.TotalsChecked = differences.Count == 0;
                return Json(new CloudImportTotalsView(actual, m.LastReview));
            });
        });
        app.MapPost(Prefix + "/review", ReviewFile);
        app.MapPost(Prefix + "/mapping", async (HttpContext context, CloudBook book) =>
        {
            var review = await ReadAsync<CloudImportMappingReview>(context.Request);
            return Guarded(context, book, m =>
            {
                if (review is null || !m.Sessions.TryGetValue(review.SessionToken, out var session))
                    return Error(404, "session_expired", "Upload the file again.");
                var known = Aliases[session.Entity].Values.ToHashSet();
                session.Targets = review.Mappings
                    .Where(x => x.SourceColumn >= 0 && x.SourceColumn < session.Headers.Length && known.Contains(x.Target))
                    .GroupBy(x => x.Target).ToDictionary(g => g.First().SourceColumn, g => g.Key);
                return Json(Summary(session, new HashSet<int>()));
            });
        });
        app.MapPost(Prefix + "/rows", async (HttpContext context, CloudBook book) =>
        {
            var query = await ReadAsync<ImportRowQuery>(context.Request);
            return Guarded(context, book, m => query is not null && m.Sessions.TryGetValue(query.SessionToken, out var session)
                ? Json(Rows(session, query))
                : Error(404, "session_expired", "Upload the file again."));
        });
        app.MapPost(Prefix + "/save", async (HttpContext context, CloudBook book) =>
        {
            var save = await ReadAsync<CloudImportSave>(context.Request);
            return Guarded(context, book, m => Save(m, save));
        });
    }

    /// <summary>Every import route needs a signed device of the firm, and the owner or an administrator.</summary>
    private static IResult Guarded(HttpContext context, CloudBook book, Func<Migration, IResult> answer)
    {
        lock (book.Gate)
        {
            if (Signed(context, book) is not { } signed) return SignInFirst();
            if (!signed.Session.MayAdminister) return Error(403, "import_forbidden", "Only the owner can import masters.");
            return answer(book.Migration);
        }
    }

    private static CloudImportMigrationPlan Plan(Migration m) => new(m.StartDate, m.Saved.Contains("items"),
        m.Saved.Contains("stock") || m.Items.Any(i => i.ContainsKey("item.stock")), m.Saved.Contains("parties"),
        false, false, m.TotalsChecked);

    /// <summary>The stock value is the saved items' stock at their purchase price; nothing else is imported here.</summary>
    private static Totals Actual(Migration m) => new(
        m.Items.Sum(i => Number(i, "item.stock") * Number(i, "item.purchasePrice")), 0, 0, 0, 0, 0, 0);

    private static decimal Number(Dictionary<string, string> values, string target) =>
        values.TryGetValue(target, out var text) && TryNumber(text, out var value) ? value : 0;

    private static bool TryNumber(string text, out decimal value) => decimal.TryParse(
        text.Trim().TrimStart('₹').TrimEnd('%').Replace(",", "", StringComparison.Ordinal),
        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);

    private static async Task<IResult> ReviewFile(HttpContext context, CloudBook book, string? entity, bool? fromMigrationChecklist)
    {
        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer);
        var name = Uri.UnescapeDataString(context.Request.Headers[Meltedex.Billing.Contracts.PurchaseBillReadWire.FileNameHeader].ToString());
        return Guarded(context, book, m =>
        {
            if (fromMigrationChecklist == true && m.StartDate is null)
                return Error(409, "migration_not_started", "Choose the migration start date first.");
            if (!name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                return Error(422, "opening_file_required", "This server reads CSV lists only.");
            var lines = ReadCsv(Encoding.UTF8.GetString(buffer.ToArray()));
            if (lines.Count < 2) return Error(422, "masters_missing", "The file holds no rows.");
            var headers = lines[0].Select(Normalize).ToArray();
            var kind = entity is "items" or "stock" or "parties" ? entity
                : Aliases.Keys.Where(k => k != "stock").MaxBy(k => headers.Count(h => Aliases[k].ContainsKey(h) && h != "name"))!;
            if (!Aliases.TryGetValue(kind, out var aliases)) return Error(422, "headers_unknown", "The columns could not be read.");
            var targets = new Dictionary<int, string>();
            for (var i = 0; i < headers.Length; i++)
            {
                if (aliases.TryGetValue(headers[i], out var target) && !targets.ContainsValue(target)) targets[i] = target;
            }
            if (!targets.ContainsValue(kind == "parties" ? "party.name" : "item.name"))
                return Error(422, "headers_unknown", "No name column was found.");
            var session = new Session
            {
                Entity = kind, Headers = lines[0].ToArray(), Targets = targets,
                Rows = lines.Skip(1).Select((cells, i) => (i + 2, cells.ToArray())).Where(r => r.Item2.Any(c => c.Length > 0)).ToList(),
            };
            var token = NewToken(16);
            m.Sessions[token] = session;
            return Json(new CloudImportReview(token, session.ExpiresAtUtc, Summary(session, new HashSet<int>())));
        });
    }

    private static string Normalize(string header) =>
        string.Join(' ', header.Replace('_', ' ').Replace('-', ' ').Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Comma-separated rows with double-quoted fields, as spreadsheets write them.</summary>
    private static List<List<string>> ReadCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else field.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(field.ToString().Trim()); field.Clear(); }
            else if (c == '\n')
            {
                row.Add(field.ToString().Trim()); field.Clear();
                rows.Add(row); row = [];
            }
            else if (c != '\r' && c != '\uFEFF') field.Append(c);
        }
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString().Trim()); rows.Add(row); }
        return rows;
    }

    private static Dictionary<string, string> Values(Session session, (int Row, string[] Cells) row)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (column, target) in session.Targets)
        {
            if (column < row.Cells.Length && row.Cells[column].Length > 0) values[target] = row.Cells[column];
        }
        foreach (var ((edited, target), value) in session.Edits)
        {
            if (edited == row.Row) values[target] = value;
        }
        return values;
    }

    private static List<ImportRowIssue> Issues(string entity, Dictionary<string, string> values)
    {
        var issues = new List<ImportRowIssue>();
        var name = entity == "parties" ? "party.name" : "item.name";
        if (!values.TryGetValue(name, out var given) || given.Length == 0) issues.Add(new(name, "The name is missing."));
        foreach (var (target, text) in values)
        {
            if (Numbers.Contains(target) && (!TryNumber(text, out var number) || number < 0))
                issues.Add(new(target, "Write a number of 0 or more."));
        }
        if (values.TryGetValue("party.gstin", out var gstin) && gstin.Trim().Length != 15)
            issues.Add(new("party.gstin", "Not a GSTIN. A GSTIN has 15 letters and digits."));
        return issues;
    }

    private static CloudImportSummary Summary(Session session, ISet<int> skipped)
    {
        var checkedRows = session.Rows.Select(r => (r.Row, Values: Values(session, r), Issues: Issues(session.Entity, Values(session, r))))
            .ToList();
        var live = checkedRows.Where(r => !skipped.Contains(r.Row)).ToList();
        var attention = live.Where(r => r.Issues.Count > 0).ToList();
        return new CloudImportSummary(session.Entity, session.Rows.Count, live.Count - attention.Count,
            attention.SelectMany(r => r.Issues.Select(i => new CloudImportIssue(r.Row, i.Field, i.Message))).ToList(),
            live.Take(20).Select(r => new CloudImportPreviewRow(r.Row, r.Values)).ToList())
        {
            SkippedRows = checkedRows.Count - live.Count,
            TotalAttentionRows = attention.Count,
            AttentionRows = attention.Take(20).Select(r => new CloudImportPreviewRow(r.Row, r.Values)).ToList(),
            Columns = session.Headers.Select((header, i) => new CloudImportColumn(
                i, header, Normalize(header), session.Targets.GetValueOrDefault(i, ""))).ToList(),
            AvailableTargets = Aliases[session.Entity].Values.Distinct().Order(StringComparer.Ordinal).ToList(),
        };
    }

    private static ImportRowPageResult Rows(Session session, ImportRowQuery query)
    {
        var rows = session.Rows.Select(r => new ImportGridRow(r.Row, Values(session, r), Issues(session.Entity, Values(session, r)), false))
            .ToList();
        IEnumerable<ImportGridRow> shown = query.Show switch
        {
            "needsFix" => rows.Where(r => r.Issues.Count > 0),
            "ready" => rows.Where(r => r.Issues.Count == 0),
            "leftOut" => [],
            _ => rows,
        };
        if (query.Field is { } field) shown = shown.Where(r => r.Issues.Any(i => i.Field == field));
        if (!string.IsNullOrWhiteSpace(query.Search))
            shown = shown.Where(r => r.Values.Values.Any(v => v.Contains(query.Search, StringComparison.OrdinalIgnoreCase)));
        var list = shown.ToList();
        var size = Math.Clamp(query.PageSize, 1, 500);
        return new ImportRowPageResult(list.Count, rows.Count, rows.Count(r => r.Issues.Count > 0),
            rows.Count(r => r.Issues.Count == 0), 0,
            rows.SelectMany(r => r.Issues).GroupBy(i => i.Field).ToDictionary(g => g.Key, g => g.Count()),
            query.RowNumbersOnly ? null : list.Skip(Math.Max(0, query.Page) * size).Take(size).ToList(),
            list.Select(r => r.SourceRow).ToList());
    }

    /// <summary>
    /// Applies the edits, leaves out the skipped rows and keeps every row without an issue; rows
    /// that still need attention come back in the summary. A preview keeps nothing.
    /// </summary>
    private static IResult Save(Migration m, CloudImportSave? save)
    {
        if (save is null || !m.Sessions.TryGetValue(save.SessionToken, out var session))
            return Error(404, "session_expired", "Upload the file again.");
        foreach (var edit in save.Edits ?? []) session.Edits[(edit.Row, edit.Field)] = edit.Value;
        var skipped = (save.SkipRows ?? []).ToHashSet();
        var ready = session.Rows.Where(r => !skipped.Contains(r.Row)).Select(r => Values(session, r))
            .Where(v => Issues(session.Entity, v).Count == 0).ToList();
        var summary = Summary(session, skipped);
        if (!save.PreviewOnly)
        {
            (session.Entity == "parties" ? m.Parties : m.Items).AddRange(ready);
            m.Saved.Add(session.Entity);
            m.TotalsChecked = false;
            m.Sessions.Remove(save.SessionToken);
        }
        return Json(new CloudImportSaved(ready.Count, skipped.Count, summary));
    }
}
