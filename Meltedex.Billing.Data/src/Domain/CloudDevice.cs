/*
 * The devices registered to write to these books through the cloud, and the blocks of document
 * numbers each device has leased for a financial year and document type.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Domain;

public class CloudDeviceRegistration : TransactionalEntity
{
    public int Id { get; set; }
    public Guid DeviceId { get; set; }
    /// <summary>The short code a device's document numbers carry.</summary>
    public string DeviceCode { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime RegisteredAtUtc { get; set; }
    public DateTime? LastSeenAtUtc { get; set; }
    public DateTime? OfflineLeaseExpiresAtUtc { get; set; }
    public List<OfflineDocumentSeries> DocumentSeries { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

/// <summary>A device's leased number series for one document type in one financial year.</summary>
public class OfflineDocumentSeries : TransactionalEntity
{
    public int Id { get; set; }
    public Guid AssignmentId { get; set; }
    public int CloudDeviceRegistrationId { get; set; }
    public CloudDeviceRegistration? CloudDeviceRegistration { get; set; }
    public int FinancialYearId { get; set; }
    public FinancialYear? FinancialYear { get; set; }
    public VoucherType SeriesType { get; set; }
    public string SeriesKey { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;
    public int PadWidth { get; set; }
    public int NextNumber { get; set; }
    public int LastAcceptedNumber { get; set; }
    public DateTime ValidFromUtc { get; set; }
    public DateTime ValidUntilUtc { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }

    /// <summary>The document number for a counter: prefix, counter zero-padded to PadWidth, suffix.</summary>
    public string Format(int number) => $"{Prefix}{number.ToString().PadLeft(PadWidth, '0')}{Suffix}";
}

/// <summary>A document number a mobile device gave up or had refused, recorded once.</summary>
public class MobileDocumentNumberException
{
    public int Id { get; set; }
    public Guid ExceptionId { get; set; }
    public Guid DeviceId { get; set; }
    public Guid SeriesAssignmentId { get; set; }
    public int FinancialYearId { get; set; }
    public VoucherType DocumentType { get; set; }
    public string DocumentNumber { get; set; } = string.Empty;
    public Guid? RefusedDocumentSyncId { get; set; }
    public MobileDocumentNumberExceptionType Type { get; set; }
    public string? ReplacementDocumentNumber { get; set; }
    public string ReasonCode { get; set; } = string.Empty;
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
}
