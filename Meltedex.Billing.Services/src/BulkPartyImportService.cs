/*
 * Defines the data shapes for bulk party import. A request holds the mapped rows and a flag that
 * allows names similar to existing parties. Problems come back as issues split into errors and
 * warnings. The outcome separates a finished import from one that raised only warnings.
 */
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>One row, already mapped onto the import columns.</summary>
public sealed class BulkPartyInput
{
    public int RowNumber { get; set; }
    public string Name { get; set; } = "";
    public Meltedex.Billing.Core.PartyType PartyType { get; set; }
    public string? Phone { get; set; }
    public string? Gstin { get; set; }
    public string? Pan { get; set; }
    public string? ContactPerson { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string StateCode { get; set; } = "";
    public string? Pincode { get; set; }
    public string? Email { get; set; }
    public decimal CreditLimit { get; set; }
    public int CreditDays { get; set; }
    public decimal OpeningBalance { get; set; }
    public Meltedex.Billing.Core.BalanceType OpeningBalanceType { get; set; }
    public bool IsWholesale { get; set; }
}

/// <summary>The sheet as handed over for import.</summary>
public sealed class BulkPartyRequest
{
    /// <summary>
    /// The property is get-only but already created, so callers add rows to this list and cannot
    /// replace it.
    /// </summary>
    public List<BulkPartyInput> Rows { get; } = new();
    /// <summary>Allow names similar to existing parties.</summary>
    public bool AllowSimilarNames { get; set; }
}

/// <summary>One problem — or one row worth a second look.</summary>
public sealed record BulkPartyRowIssue(int RowNumber, string? Field, string Message);

/// <summary>What the import did, and what it would not do.</summary>
public sealed class BulkPartyOutcome
{
    /// <summary>Parties actually written.</summary>
    public int SavedCount { get; init; }
    /// <summary>
    /// Both lists default to empty, so Success and NeedsConfirmation never read a null.
    /// </summary>
    public IReadOnlyList<BulkPartyRowIssue> Errors { get; init; } = Array.Empty<BulkPartyRowIssue>();
    public IReadOnlyList<BulkPartyRowIssue> Warnings { get; init; } = Array.Empty<BulkPartyRowIssue>();

    /// <summary>
    /// Unlike the item outcome, this also needs at least one saved party, so a run that saves
    /// nothing and reports no errors is not a success.
    /// </summary>
    public bool Success => SavedCount > 0 && Errors.Count == 0;
    /// <summary>
    /// This is true whenever there are no errors and at least one warning, whatever SavedCount
    /// holds. Both properties are true together when parties were saved alongside warnings.
    /// </summary>
    public bool NeedsConfirmation => Errors.Count == 0 && Warnings.Count > 0;
}
