namespace Meltedex.Billing.Api.Import;

/// <summary>
/// What the middle grid asks for: which slice to show, how to filter it, and how big a slice is.
///
/// Two shapes, one call (<see cref="RowNumbersOnly"/>):
///  - the grid — a <see cref="PageSize"/>-long window at <see cref="Page"/>;
///  - "select all" — the row numbers and nothing else.
/// </summary>
public sealed record ImportRowQuery(
    string SessionToken,
    string Show = "all",
    string? Field = null,
    string? Search = null,
    int Page = 0,
    int PageSize = 50)
{
    /// <summary>
    /// Skip the rows, keep the numbers.
    /// </summary>
    public bool RowNumbersOnly { get; init; }
}

/// <summary>
/// One problem in one row, as the middle grid wants it: the field it is pinned to, and what to
/// say about it there.
/// </summary>
public sealed record ImportRowIssue(string Field, string Message);

/// <summary>
/// One spreadsheet row as the middle grid shows it.
///
/// <see cref="SourceRow"/> is the row number in the sheet that was sent.
/// <see cref="LeftOut"/> marks a row the driver chose not to import.
/// </summary>
public sealed record ImportGridRow(
    int SourceRow,
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyList<ImportRowIssue> Issues,
    bool LeftOut);

/// <summary>
/// A page of rows plus the counts that colour the chips. <see cref="LeftOut"/> is the count of
/// rows a driver will not bring in.
/// </summary>
public sealed record ImportRowPageResult(
    int Total,
    int All,
    int NeedsFix,
    int Ready,
    int LeftOut,
    IReadOnlyDictionary<string, int> ProblemFields,
    IReadOnlyList<ImportGridRow>? Rows,
    IReadOnlyList<int> RowNumbers)
{
    /// <summary>
    /// Empty unless set.
    /// </summary>
    public IReadOnlyList<string> EmptyFields { get; init; } = Array.Empty<string>();
}
