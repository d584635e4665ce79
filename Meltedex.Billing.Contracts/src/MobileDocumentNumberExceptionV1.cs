/*
 * Defines one immutable record with value equality that logs a document-number exception for a
 * firm, device and series assignment.
 */
using System;

namespace Meltedex.Billing.Contracts;

/// <summary>
/// Refused document and operation IDs are required, while the three replacement fields are each
/// nullable on their own, so a refusal with no replacement leaves them null.
/// </summary>
public sealed record MobileDocumentNumberExceptionV1(
    Guid ExceptionId,
    Guid CloudFirmId,
    Guid DeviceId,
    string Type,
    Guid SeriesAssignmentId,
    string? DocumentNumber,
    Guid RefusedDocumentSyncId,
    Guid OriginalOperationId,
    Guid? ReplacementDocumentSyncId,
    string? ReplacementDocumentNumber,
    Guid? ReplacementOperationId,
    string? ReasonCode,
    string? Note,
    DateTimeOffset OccurredAtUtc);
