/*
 * Holds the result of checking an import spreadsheet without writing it: counts, issues, defaults
 * and column-mapping details, plus a derived import verdict. ClientPage makes a smaller copy for
 * the client. Members marked JsonIgnore stay on the object but are left out when System.Text.Json
 * serializes it.
 */
namespace Meltedex.Billing.Api.Import;

public sealed record ImportIssueGroupKey(string Field, string Value);

public sealed record ImportDryRunResult(
    string Entity,
    string Sheet,
    int HeaderRow,
    string HeaderFingerprint,
    IReadOnlyList<ImportColumn> Columns,
    int DataRows,
    int ValidRows,
    IReadOnlyDictionary<string, int> ZeroDefaults,
    IReadOnlyList<ImportIssue> Issues,
    IReadOnlyList<ImportPreviewRow> Preview)
{
    /// <summary>
    /// True only when at least one row is valid, every data row counts as either valid or skipped,
    /// and no issues remain. For example, 10 data rows with 8 valid, 2 skipped and no issues gives
    /// true, while 8 valid and 1 skipped gives false.
    /// </summary>
    public bool ValidForImport => pageValidForImport ?? (ValidRows > 0 && DataRows == ValidRows + SkippedRows && Issues.Count == 0);
    private bool? pageValidForImport;
    public int SkippedRows { get; init; }
    public int TotalAttentionRows { get; init; }
    public IReadOnlyList<ImportPreviewRow> AttentionRows { get; init; } = [];
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<ImportPreviewRow> ParsedRows { get; init; } = [];
    public IReadOnlyDictionary<string, int> EmptyDefaults { get; init; } = new Dictionary<string, int>();
    public int NegativeStockDefaults { get; init; }
    public int ZeroPriceWithMrpRows { get; init; }
    public IReadOnlyList<ImportIssueGroup> IssueGroups { get; init; } = [];
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<ImportPreviewRow> AllRows { get; init; } = [];
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<ImportIssue> AllIssues { get; init; } = [];
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlySet<int> LeftOutRows { get; init; } = new HashSet<int>();
    /// <summary>
    /// Has no initializer, so it stays null unless set.
    /// </summary>
    public string SourceSoftware { get; init; }
    public IReadOnlyList<ImportTokenProfile> TokenProfiles { get; init; } = [];
    public IReadOnlyList<ImportTokenDecision> AppliedTokenDecisions { get; init; } = [];
    public IReadOnlyList<ImportHeaderMapping> AppliedHeaderMappings { get; init; } = [];
    public IReadOnlyList<int> AiMatchedSourceColumns { get; init; } = [];
    public IReadOnlyList<int> EditableSourceColumns { get; init; } = [];
    public IReadOnlyList<string> AvailableTargets { get; init; } = [];
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<ImportHeaderProfile> HeaderProfiles { get; init; } = [];

    public ImportDryRunResult ClientPage()
    {
        // Keeps at most the first 20 attention rows. Issues are then kept only if their Row
        // matches one of these rows' SourceRow numbers.
        var rows = AttentionRows.Take(20).ToArray();
        var rowNumbers = rows.Select(x => x.SourceRow).ToHashSet();
        // The with expression copies the record, so this instance keeps its full lists and only
        // the copy is trimmed.
        return this with
        {
            AttentionRows = rows,
            pageValidForImport = ValidForImport,
            Issues = Issues.Where(x => rowNumbers.Contains(x.Row)).ToArray(),
            TokenProfiles = [],
            AppliedTokenDecisions = [],
            HeaderProfiles = [],
            AppliedHeaderMappings = [],
        };
    }
}
