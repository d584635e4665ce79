/*
 * Immutable records for posting a journal voucher with its ledger lines, and for cancelling one
 * later by the same VoucherSyncId, firm and device.
 */
using System.Text.Json.Serialization;
using Meltedex.Billing.Contracts;

#nullable enable

namespace Meltedex.Billing.Contracts;

public sealed record JournalVoucherCommandV1(
    Guid VoucherSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    Guid SeriesAssignmentId,
    string VoucherNumber,
    DateOnly VoucherDate,
    Guid FinancialYearSyncId,
    string? Narration,
    IReadOnlyList<JournalVoucherLineV1> Lines);

/// <summary>
/// Each line holds both a debit and a credit amount, as DecimalText.
/// </summary>
public sealed record JournalVoucherLineV1(
    Guid LedgerSyncId,
    DecimalText DebitAmount,
    DecimalText CreditAmount,
    string? Narration);

public sealed record JournalVoucherCancelV1(
    Guid VoucherSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    DateOnly CancelledOn,
    string? Reason);
