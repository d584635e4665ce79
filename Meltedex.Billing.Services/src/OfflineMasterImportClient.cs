/*
 * Turns an uploaded accounting export into a reviewable import session, then saves it to the open
 * shop. ReviewAsync parses the file, applies learned or advisor column suggestions and checks rows
 * against the shop's database. It then stores the bytes and result under a random token.
 * ReviewMappingAsync and SaveAsync look that token up, re-run the dry-run parse from the original
 * bytes with the user's mappings, edits, skips and matching fixes, and re-check the rows. Calls
 * for one session are serialized by its Gate. A successful save drops the session and zeroes its
 * bytes.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Api.Import;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services;

public sealed class OfflineMasterImportClient : IMasterImportClient
{
    readonly IDbContextFactory<BillingDbContext> factory;
    readonly IExecutionContext session;
    readonly OfflineMigrationPlanClient planClient;
    readonly OfflineMasterImportService masters;
    readonly OfflineOpeningImportService openings;
    /// <summary>
    /// Optional; consulted in WithAdvice only when the learned rule store has nothing for the file.
    /// </summary>
    readonly IOfflineImportAdvisor? advisor;
    /// <summary>
    /// Optional store of earlier successful imports. It is asked first for mappings and is told
    /// about each saved import.
    /// </summary>
    readonly IOfflineImportRuleStore? learned;
    /// <summary>
    /// In-memory sessions keyed by the token handed back from ReviewAsync. They are lost on restart
    /// and are shared across callers, so Find also checks expiry and company.
    /// </summary>
    readonly ConcurrentDictionary<string, ReviewSession> _reviews = new(StringComparer.Ordinal);

    public OfflineMasterImportClient(
        IDbContextFactory<BillingDbContext> factory, IExecutionContext session,
        OfflineMigrationPlanClient planClient, OfflineMasterImportService masters,
        OfflineOpeningImportService openings, IOfflineImportAdvisor? advisor = null,
        IOfflineImportRuleStore? learned = null)
    {
        this.factory = factory;
        this.session = session;
        this.planClient = planClient;
        this.masters = masters;
        this.openings = openings;
        this.advisor = advisor;
        this.learned = learned;
    }

    /// <summary>
    /// Parses, advises and shop-checks an upload, then opens a review session for it. Failures come
    /// back as Fail results with user-facing text rather than exceptions.
    /// </summary>
    public async Task<Result<CloudImportReview>> ReviewAsync(
        byte[] bytes, string fileName, CancellationToken ct = default,
        string? entity = null, bool fromMigrationChecklist = false)
    {
        if (!planClient.Available() || session.CurrentCompany == null)
            return Result<CloudImportReview>.Fail("Open a standalone shop as administrator.");

        // Checklist uploads need a migration plan with a start date. They are refused once the
        // plan's totals have been checked, so nothing is added after that point.
        if (fromMigrationChecklist)
        {
            var plan = await planClient.MigrationPlanAsync(ct);
            if (!plan.Success || plan.Value?.StartDate is null)
                return Result<CloudImportReview>.Fail("Choose the migration start date first.");

            if (plan.Value.TotalsChecked)
                return Result<CloudImportReview>.Fail("This migration has already been checked. No more files can be added.");
        }

        try
        {
            var file = bytes;
            var name = fileName;

            // XML exports are projected to CSV bytes first, and those projected bytes are stored
            // in the session. A null entity is passed as an empty string to the projector.
            if (fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                file = await Task.Run(() => TallyXmlMasterProjector.Project(bytes, entity ?? ""), ct);
                name = "tally-" + entity + ".csv";
            }

            // Parsing is CPU-bound, so it runs on the thread pool. Cancellation only stops it from
            // starting, not mid-parse.
            var parsed = await Task.Run(() => ImportDryRunService.Run(file, name, entity: entity), ct);
            parsed = await WithAdvice(parsed, file, name, ct);

            // Picks the column every row must have. For example, an "outstanding" file needs a
            // column mapped to party.name, while any unlisted entity falls back to item.name.
            var identity = parsed.Entity switch { "parties" or "outstanding" => "party.name", "ledgers" => "ledger.name", _ => "item.name" };
            if (!parsed.Columns.Any(c => c.Target == identity))
                return Result<CloudImportReview>.Fail("We couldn't find item or party names in this file. Try a different export.");

            parsed = ReviewAgainstShop(parsed);
            // Expired sessions are only swept here, when a new file is reviewed; Find just ignores
            // them in the meantime.
            foreach (var old in _reviews.Where(x => x.Value.ExpiresAtUtc < DateTimeOffset.UtcNow).Select(x => x.Key).ToArray())
                _reviews.TryRemove(old, out _);

            // Unguessable 32-hex-digit token that the caller must echo back in later calls.
            var token = Guid.NewGuid().ToString("N");
            // The local shadows the session field, so the company id is read through this.session.
            var session = new ReviewSession(file, name, this.session.CurrentCompany.Id, fromMigrationChecklist, parsed);
            _reviews[token] = session;
            return Result<CloudImportReview>.Ok(new(token, session.ExpiresAtUtc, Summary(parsed)));
        }
        catch (ImportFileException ex) { return Result<CloudImportReview>.Fail(ex.Message); }
        catch (InvalidDataException) { return Result<CloudImportReview>.Fail("Could not read this file."); }
    }

    public async Task<Result<CloudImportSummary>> ReviewMappingAsync(
        CloudImportMappingReview review, CancellationToken ct = default)
    {
        // Null when the token is unknown, expired, belongs to another company or the plan client
        // is unavailable.
        ReviewSession? found = Find(review.SessionToken);
        if (found == null) return Result<CloudImportSummary>.Fail("Choose the file again.");
        await found.Gate.WaitAsync(ct);
        try
        {
            // At most 64 mappings, and each must name a source column the previous result marked
            // editable.
            if (review.Mappings.Count > 64 || review.Mappings.Any(m => !found.Result.EditableSourceColumns.Contains(m.SourceColumn)))
                return Result<CloudImportSummary>.Fail("Choose a column from this file.");
            var mappings = review.Mappings.Select(m => new ImportHeaderMapping(m.SourceColumn, m.NormalizedHeader, m.Target)).ToArray();
            // Re-parses the stored bytes with the user's mappings but the same token decisions and
            // entity, so only the column assignment changes.
            var parsed = ImportDryRunService.Run(
                found.File, found.FileName,
                found.Result.AppliedTokenDecisions, entity: found.Result.Entity,
                headerMappings: mappings) with
            {
                AiMatchedSourceColumns = found.Result.AiMatchedSourceColumns.Where(column =>
                    {
                        // A column stays flagged as advisor-matched only if the user kept it on
                        // the same target. For example, if column 3 was suggested as item.mrp and
                        // is now item.sellingPrice, it is no longer flagged.
                        var before = found.Result.AppliedHeaderMappings.FirstOrDefault(m => m.SourceColumn == column);
                        return before != null && mappings.Any(m => m.SourceColumn == column && m.Target == before.Target);
                    }).ToArray()
            };

            // The new mappings must not alter the header fingerprint; if they do, the session is
            // treated as stale.
            if (parsed.HeaderFingerprint != found.Result.HeaderFingerprint)
                return Result<CloudImportSummary>.Fail("Choose the file again.");

            found.Result = ReviewAgainstShop(parsed);
            // Row edits, skips and matching fixes are keyed to the old column layout, so they are
            // discarded once the mapping changes.
            found.Edits.Clear(); found.Skipped.Clear(); found.Matching.Clear();
            return Result<CloudImportSummary>.Ok(Summary(found.Result));
        }
        catch (ImportFileException ex) { return Result<CloudImportSummary>.Fail(ex.Message); }
        finally { found.Gate.Release(); }
    }

    public async Task<Result<CloudImportSaved>> SaveAsync(
        CloudImportSave save, CancellationToken ct = default)
    {
        ReviewSession? found = Find(save.SessionToken);
        if (found == null) return Result<CloudImportSaved>.Fail("Choose the file again.");

        await found.Gate.WaitAsync(ct);
        try
        {
            if (!_reviews.TryGetValue(save.SessionToken, out var current) || !ReferenceEquals(current, found))
                return Result<CloudImportSaved>.Fail("Choose the file again.");
            // Edits, skips and matching fixes build up in the session across calls. A later edit
            // to the same row and field overwrites the earlier one.
            foreach (var edit in save.Edits) found.Edits[(edit.Row, edit.Field)] = edit.Value;
            foreach (var row in save.SkipRows) found.Skipped.Add(row);
            // Expands skipped issue groups into their row numbers. A null result means a group key
            // no longer fits the current result.
            var groupRows = ImportDryRunService.RowsOfGroups(
                found.Result,
                save.SkipGroups.Select(x => new ImportIssueGroupKey(x.Field, x.Value)).ToArray());
            if (groupRows == null)
                return Result<CloudImportSaved>.Fail("Choose the file again.");
            found.Skipped.UnionWith(groupRows);
            // Runs after the group union so that rows the user explicitly included win over both
            // row skips and group skips.
            found.Skipped.ExceptWith(save.IncludeRows);
            foreach (var entry in save.FixMatching)
                found.Matching[(entry.Field, entry.Original.Trim().ToLowerInvariant())] = entry.Replacement;

            // Advisor-matched columns need explicit confirmation, and a second confirmation is
            // needed when any of them lands on a price, rate, stock, amount, debit or credit
            // target.
            if (found.Result.AiMatchedSourceColumns.Count > 0
                && !save.ConfirmedAiMatches)
                return Result<CloudImportSaved>.Fail("Check the column matches before adding.");

            if (found.Result.Columns.Any(c =>
                    found.Result.AiMatchedSourceColumns.Contains(c.SourceColumn)
                    && c.Target is "item.sellingPrice" or "item.purchasePrice"
                        or "item.mrp" or "item.gstRate" or "ledger.debit"
                        or "item.stock" or "opening.amount" or "ledger.amount"
                        or "ledger.credit")
                && !save.ConfirmedAiPricesAndGst)
                return Result<CloudImportSaved>.Fail("Check the matched amounts and rates before adding.");

            // Re-parses from the original bytes with every accumulated decision, rather than
            // patching the previous result, so each save sees a full consistent result.
            var parsed = ImportDryRunService.Run(
                found.File, found.FileName,
                found.Result.AppliedTokenDecisions, found.Edits, found.Skipped,
                found.Matching, found.Result.Entity,
                found.Result.AppliedHeaderMappings,
                save.UseMrpForZeroPrice) with
            {
                AiMatchedSourceColumns = found.Result.AiMatchedSourceColumns
            };
            parsed = ReviewAgainstShop(parsed);
            found.Result = parsed;

            // An invalid result or a preview returns zero added rows plus the refreshed summary,
            // and keeps the session for further edits.
            if (!parsed.ValidForImport || save.PreviewOnly)
                return Result<CloudImportSaved>.Ok(new(0, parsed.SkippedRows, Summary(parsed)));

            // Items and parties go to the master service. Any other entity (stock, bills,
            // accounts) is accepted only when the session came from the migration checklist.
            Result<int> saved = parsed.Entity switch
            {
                "items" or "parties" => masters.Save(parsed, found.FromChecklist),
                _ when found.FromChecklist => openings.Save(parsed),
                _ => Result<int>.Fail("Open this file from Move from old software.")
            };

            // On failure the session stays open with the refreshed result, so the user can correct
            // and retry.
            if (!saved.Success) return Result<CloudImportSaved>.Fail(saved.Error!);
            learned?.Remember(parsed);
            _reviews.TryRemove(save.SessionToken, out _);
            // Zeroes the stored file bytes once the session is removed from the map.
            Array.Clear(found.File);
            return Result<CloudImportSaved>.Ok(new(saved.Value, parsed.SkippedRows, null));
        }
        catch (ImportFileException ex) { return Result<CloudImportSaved>.Fail(ex.Message); }
        finally { found.Gate.Release(); }
    }

    /// <summary>
    /// Pages through the rows of whatever Result the session holds at that moment, without waiting
    /// on its Gate.
    /// </summary>
    public Task<Result<ImportRowPageResult>> RowsAsync(ImportRowQuery query, CancellationToken ct = default)
    {
        var found = Find(query.SessionToken);
        return Task.FromResult(found == null
            ? Result<ImportRowPageResult>.Fail("Choose the file again.")
            : Result<ImportRowPageResult>.Ok(ImportRowPage.Build(found.Result, query)));
    }

    /// <summary>
    /// Learned rules take priority. The advisor is asked only when the store returns no mappings
    /// and no decisions, and the first parse is returned unchanged when neither gives anything.
    /// </summary>
    async Task<ImportDryRunResult> WithAdvice(
        ImportDryRunResult parsed, byte[] file, string name, CancellationToken ct)
    {
        var suggestion = learned?.Find(parsed) ?? NoOfflineImportAdvisor.None;
        if (suggestion.Mappings.Count == 0 && suggestion.Decisions.Count == 0)
        {
            if (advisor == null) return parsed;
            suggestion = await advisor.SuggestAsync(parsed, ct);
        }

        if (suggestion.Mappings.Count == 0 && suggestion.Decisions.Count == 0)
            return parsed;

        try
        {
            // Every suggested source column is flagged as advisor-matched, whether it came from
            // the store or the advisor, so SaveAsync will require confirmation for it.
            return ImportDryRunService.Run(
                file, name,
                suggestion.Decisions.Count == 0 ? null : suggestion.Decisions,
                entity: parsed.Entity,
                headerMappings: suggestion.Mappings.Count == 0 ? null : suggestion.Mappings) with
            {
                AiMatchedSourceColumns = suggestion.Mappings.Select(m => m.SourceColumn).ToArray()
            };
        }
        catch (ImportFileException)
        {
            // A suggestion that makes the file unparseable is dropped in favour of the plain
            // parse.
            return parsed;
        }
    }

    ReviewSession? Find(string token)
        => _reviews.TryGetValue(token, out var found)
            && found.ExpiresAtUtc > DateTimeOffset.UtcNow
            && found.CompanyId == session.CurrentCompany?.Id
            && planClient.Available()
            ? found : null;

    /// <summary>
    /// Adds shop-specific problems per entity and removes the rows that have them from ParsedRows.
    /// Unknown entities pass through unchanged.
    /// </summary>
    ImportDryRunResult ReviewAgainstShop(ImportDryRunResult parsed)
    {
        using var db = factory.CreateDbContext();
        var problems = new List<ImportIssue>();

        if (parsed.Entity == "items")
        {
            // All items are loaded once and compared in memory. Names use the NameKeys.Item key
            // with ordinal matching, while codes and barcodes are case-insensitive.
            var existing = db.Items.AsNoTracking().Select(x => new { x.ItemName, x.ItemCode, x.Barcode }).ToList();
            var names = existing.Select(x => NameKeys.Item(x.ItemName)).ToHashSet(StringComparer.Ordinal);
            var codes = existing.Select(x => x.ItemCode).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var barcodes = existing.Where(x => !string.IsNullOrWhiteSpace(x.Barcode)).Select(x => x.Barcode).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var row in parsed.ParsedRows)
            {
                // Positive stock on a row that also has a batch number or expiry is flagged, since
                // such stock belongs in the opening stock import.
                if (decimal.TryParse(Value(row, "item.stock"), System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var stock)
                    && stock > 0
                    && (Value(row, "item.batchNumber").Length > 0
                        || Value(row, "item.expiry").Length > 0))
                    problems.Add(new(row.SourceRow, "item.stock",
                        "Add this item's batch quantities from Opening stock instead."));

                if (names.Contains(NameKeys.Item(Value(row, "item.name"))))
                    problems.Add(new(row.SourceRow, "item.name", "This item already exists."));

                var code = Value(row, "item.code");
                if (code.Length > 0 && codes.Contains(code))
                    problems.Add(new(row.SourceRow, "item.code", "This item code is already used."));

                var barcode = Value(row, "item.barcode");
                if (barcode.Length > 0 && barcodes.Contains(barcode))
                    problems.Add(new(row.SourceRow, "item.barcode", "This barcode is already used."));
            }
        }
        else if (parsed.Entity == "parties")
        {
            // Party names are normalised with NameKeys.Party on both sides before an ordinal
            // lookup.
            var names = db.Parties.AsNoTracking().Select(x => x.Name).ToList().Select(NameKeys.Party).ToHashSet(StringComparer.Ordinal);
            foreach (var row in parsed.ParsedRows)
                if (names.Contains(NameKeys.Party(Value(row, "party.name"))))
                    problems.Add(new(row.SourceRow, "party.name", "This party already exists."));
        }
        else if (parsed.Entity == "stock")
        {
            var items = db.Items.AsNoTracking()
                .Select(x => new { x.ItemName, x.ItemCode, x.IsService, x.IsActive, x.CurrentStockQty })
                .ToList();
            foreach (var row in parsed.ParsedRows)
            {
                var name = Value(row, "item.name");
                var code = Value(row, "item.code");
                // Take(2) is enough to tell a unique match from an ambiguous one. A blank code
                // matches on name alone, so two items sharing a name make the row fail.
                var matches = items.Where(x => x.ItemName.Equals(name, StringComparison.OrdinalIgnoreCase) && (code.Length == 0 || x.ItemCode.Equals(code, StringComparison.OrdinalIgnoreCase))).Take(2).ToArray();
                // The row must match exactly one active, non-service item. An item whose current
                // stock is already non-zero is flagged, because it already has opening stock.
                if (matches.Length != 1 || !matches[0].IsActive || matches[0].IsService)
                    problems.Add(new(row.SourceRow, "item.name", "Match this row to an existing stock item."));
                else if (matches[0].CurrentStockQty != 0)
                    problems.Add(new(row.SourceRow, "item.stock", "This item already has opening stock."));
            }
        }
        else if (parsed.Entity == "outstanding")
        {
            var parties = db.Parties.AsNoTracking().Select(x => new { x.Name, x.PartyType }).ToList();
            foreach (var row in parsed.ParsedRows)
            {
                // A sales bill needs a Customer or Both party, and any other type needs a Supplier
                // or Both party. Names are compared case-insensitively.
                var sales = Value(row, "opening.type") == "sales";
                if (!parties.Any(x => x.Name.Equals(Value(row, "party.name"), StringComparison.OrdinalIgnoreCase) && (sales ? x.PartyType is Core.PartyType.Customer or Core.PartyType.Both : x.PartyType is Core.PartyType.Supplier or Core.PartyType.Both)))
                    problems.Add(new(row.SourceRow, "party.name", "Match this bill to a customer or supplier."));
            }
        }
        else if (parsed.Entity == "ledgers")
        {
            // Only active ledgers count as a match, compared by name without regard to case.
            var names = db.Ledgers.AsNoTracking().Where(x => x.IsActive).Select(x => x.Name).ToList().ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var row in parsed.ParsedRows)
                if (!names.Contains(Value(row, "ledger.name")))
                    problems.Add(new(row.SourceRow, "ledger.name", "Match this account to an existing account."));
        }

        if (problems.Count == 0) return parsed;
        // Counts distinct rows, not problems. For example, problems on rows 4, 4 and 9 give a bad
        // set of {4, 9}, so ValidRows drops by 2 and TotalAttentionRows rises by 2.
        var bad = problems.Select(x => x.Row).ToHashSet();
        // Keeps at most the first 20 attention rows by source row number, mixing the parser's own
        // rows with the newly flagged ones.
        var attention = parsed.AttentionRows.Concat(parsed.ParsedRows.Where(x => bad.Contains(x.SourceRow))).OrderBy(x => x.SourceRow).Take(20).ToArray();
        return parsed with
        {
            IssueGroups = ImportDryRunService.MergeIssueGroups(parsed, problems),
            AllIssues = parsed.AllIssues.Concat(problems).ToArray(),
            Issues = parsed.Issues.Concat(problems).ToArray(),
            ValidRows = parsed.ValidRows - bad.Count,
            TotalAttentionRows = parsed.TotalAttentionRows + bad.Count,
            AttentionRows = attention,
            ParsedRows = parsed.ParsedRows.Where(x => !bad.Contains(x.SourceRow)).ToArray()
        };
    }

    /// <summary>
    /// Copies the client page of a dry-run result into the cloud contract types, including issue
    /// groups, columns and editable targets.
    /// </summary>
    static CloudImportSummary Summary(ImportDryRunResult result)
    {
        var client = result.ClientPage();
        return new(
            client.Entity, client.DataRows, client.ValidRows,
            client.Issues.Select(x => new CloudImportIssue(x.Row, x.Field, x.Message)).ToArray(),
            client.Preview.Select(x => new CloudImportPreviewRow(x.SourceRow, x.Values.ToDictionary())).ToArray())
        {
            SkippedRows = client.SkippedRows,
            TotalAttentionRows = client.TotalAttentionRows,
            AttentionRows = client.AttentionRows.Select(x => new CloudImportPreviewRow(x.SourceRow, x.Values.ToDictionary())).ToArray(),
            ZeroDefaults = client.ZeroDefaults,
            NegativeStockDefaults = client.NegativeStockDefaults,
            ZeroPriceWithMrpRows = client.ZeroPriceWithMrpRows,
            IssueGroups = client.IssueGroups.Select(x => new CloudImportIssueGroup(x.Field, x.Value, x.Message, x.Count, x.Rows)).ToArray(),
            SourceSoftware = client.SourceSoftware,
            AiMatchedSourceColumns = client.AiMatchedSourceColumns,
            Columns = client.Columns.Select(x => new CloudImportColumn(x.SourceColumn, x.SourceHeader, x.NormalizedHeader, x.Target)).ToArray(),
            EditableSourceColumns = client.EditableSourceColumns,
            AvailableTargets = client.AvailableTargets
        };
    }

    /// <summary>
    /// Missing keys read as an empty string and present values are trimmed, so the checks above can
    /// test emptiness with Length.
    /// </summary>
    static string Value(ImportPreviewRow row, string key)
        => row.Values.TryGetValue(key, out var value) ? value.Trim() : "";

    /// <summary>
    /// Per-token review state. The mutable members (Result, Edits, Skipped, Matching) are changed
    /// only while Gate is held.
    /// </summary>
    sealed class ReviewSession
    {
        public readonly byte[] File;
        public readonly string FileName;
        public readonly int CompanyId;
        public readonly bool FromChecklist;
        public readonly DateTimeOffset ExpiresAtUtc;
        /// <summary>
        /// One permit, so mapping and save calls on the same session run one at a time.
        /// </summary>
        public readonly SemaphoreSlim Gate = new(1, 1);
        public ImportDryRunResult Result;
        public readonly Dictionary<(int Row, string Field), string> Edits = new();
        /// <summary>
        /// Source row numbers the user chose to skip, either one by one or through issue groups.
        /// </summary>
        public readonly HashSet<int> Skipped = new();
        /// <summary>
        /// Replacement values keyed by field and the trimmed, lower-cased original value.
        /// </summary>
        public readonly Dictionary<(string Field, string Original), string> Matching = new();

        public ReviewSession(
            byte[] file, string fileName, int companyId, bool fromChecklist,
            ImportDryRunResult result)
        {
            File = file; FileName = fileName; CompanyId = companyId; FromChecklist = fromChecklist;
            // A fixed 15-minute lifetime from creation. Later calls do not extend it.
            ExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(15);
            Result = result;
        }
    }
}
