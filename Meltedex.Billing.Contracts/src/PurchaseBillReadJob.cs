using System.Text.Json;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// The state of one uploaded purchase bill that is being read, together with
/// the parsed bill, its review state and every issue raised for it.
/// </summary>
public sealed record PurchaseBillReadJob(
    Guid JobId,
    string State,
    string FileName,
    int PageCount,
    int AiPages,
    string? ErrorCode,
    bool Retryable,
    string? Message,
    // The parsed bill.
    JsonElement? Bill,
    string? ReviewState,
    IReadOnlyList<PurchaseBillReadIssue> Issues,
    DateTime CreatedAtUtc);

/// <summary>
/// One issue found while reading a bill, optionally tied to a line.
/// </summary>
public sealed record PurchaseBillReadIssue(
    string Code,
    string Severity,
    string Field,
    int? Line,
    string Detail);

/// <summary>
/// What is sent once a read bill has been posted as a purchase.
/// </summary>
public sealed record PurchaseBillReadApplied(
    string PurchaseNumber,
    Guid? PurchaseSyncId = null,
    Guid? ExistingAttachmentId = null);
