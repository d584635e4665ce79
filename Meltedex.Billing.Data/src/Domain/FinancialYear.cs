/*
 * A financial year of a firm, a master shared with the cloud, and the number series each kind of
 * document draws its numbers from within the year.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class FinancialYear : ISyncIdentified
{
    public int Id { get; set; }
    public int CompanyId { get; set; }
    public Company? Company { get; set; }
    public string Label { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsLocked { get; set; }
    public Guid SyncId { get; set; }
    public long SyncRevision { get; set; }
    public long SyncChangeSequence { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

/// <summary>The running number of one kind of document in one financial year.</summary>
public class NumberSeries
{
    public int Id { get; set; }
    public int FinancialYearId { get; set; }
    public FinancialYear? FinancialYear { get; set; }
    public VoucherType SeriesType { get; set; }
    public string? Prefix { get; set; }
    public string? Suffix { get; set; }
    public int NextNumber { get; set; }
    public int PadWidth { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>The document number for a counter: prefix, counter zero-padded to PadWidth, suffix.</summary>
    public string Format(int number) => $"{Prefix}{number.ToString().PadLeft(PadWidth, '0')}{Suffix}";
}
