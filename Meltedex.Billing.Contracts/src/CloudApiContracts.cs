/*
 * Immutable records for the billing cloud API that carry a command id with an optional expected
 * version, feature switches, admin subscription outcomes, audit rows, and device revoke requests
 * and results.
 */
using System;
using System.Collections.Generic;

namespace Meltedex.Billing.Contracts;

public sealed record MutationControl(Guid CommandId, ConcurrencyToken? ExpectedVersion = null);
/// <summary>
/// Only the first four flags are required; any flag left out defaults to false, so omitted features
/// read as off.
/// </summary>
public sealed record CloudCapabilities(
    bool DatabaseConfigured,
    bool AuthenticationEnabled,
    bool ReadApiEnabled,
    bool PostingEnabled,
    bool SalesEnabled = false,
    bool PurchasesEnabled = false,
    bool SalesGstOverrideEnabled = false,
    bool AskEnabled = false,
    bool ExtractionEnabled = false,
    bool LegacySplitResendEnabled = false);

/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
public sealed record CloudAdminSubscriptionResult(
    bool Applied,
    IReadOnlyList<string> Changes,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Refusals,
    string AccessBefore,
    string AccessAfter,
    ulong Version);

public sealed record CloudAdminAuditRow(
    DateTimeOffset AtUtc,
    string Action,
    Guid? FirmId,
    string? Reason,
    string? Before,
    string? After);

public sealed record CloudAdminRevokeDeviceRequest(string Reason);
public sealed record CloudAdminRevokeDeviceResult(bool Revoked, string Message);
