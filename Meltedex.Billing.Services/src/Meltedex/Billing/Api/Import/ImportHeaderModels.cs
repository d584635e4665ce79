/*
 * Immutable records that carry spreadsheet import data: column-to-field mappings, per-column
 * sample statistics, row-level issues, preview rows keyed by field name, and issues grouped with
 * their row numbers.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Meltedex.Billing.Api.Import;

public sealed record ImportColumn( int SourceColumn, string SourceHeader, string NormalizedHeader, string Target );

public sealed record ImportHeaderMapping( int SourceColumn, string NormalizedHeader, string Target );

public sealed record ImportHeaderProfile(
    int SourceColumn,
    string NormalizedHeader,
    int SampleNonEmpty,
    int Numeric,
    int Percent,
    int MinLength,
    int MaxLength );

/// <summary>
/// Code defaults to null, and System.Text.Json then leaves it out of serialized output entirely.
/// </summary>
public sealed record ImportIssue(
    int Row,
    string Field,
    string Message,
    [property: JsonIgnore( Condition = JsonIgnoreCondition.WhenWritingNull )] string Code = null );

public sealed record ImportPreviewRow( int SourceRow, IReadOnlyDictionary<string, string> Values );

public sealed record ImportIssueGroup( string Field, string Value, string Message, int Count, IReadOnlyList<int> Rows );
