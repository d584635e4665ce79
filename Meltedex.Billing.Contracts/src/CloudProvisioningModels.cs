/*
 * Immutable data-only records for provisioning a firm: a create request carrying name, state,
 * financial-year dates and label, and integer tax codes; a create response; a status report on a
 * provisioning request; and a staff account summary. They hold no logic or shared state.
 */
using System;

namespace Meltedex.Billing.Contracts
{
    /// <summary>
    /// OpeningPosition has a null default, so callers may omit it.
    /// </summary>
    public sealed record CloudProvisioningStatusResponse(
        Guid RequestId,
        Guid FirmId,
        string Status,
        string ActivationOutcome,
        string GreenfieldOutcome,
        string Message,
        DateTimeOffset CreatedAtUtc,
        DateTimeOffset? CompletedAtUtc,
        string? OpeningPosition = null);

    /// <summary>
    /// GstScheme, CompositionCategory and BusinessType are plain integers with no validation here,
    /// and TimeZoneId may be omitted.
    /// </summary>
    public sealed record CloudCreateFirmRequest(
        Guid RequestId,
        string CompanyName,
        string StateCode,
        DateOnly FinancialYearStart,
        DateOnly FinancialYearEnd,
        string FinancialYearLabel,
        int GstScheme,
        int CompositionCategory,
        int BusinessType,
        string? TimeZoneId = null);

    public sealed record CloudCreateFirmResponse(
        Guid FirmId,
        string Status,
        string Message);

    /// <summary>
    /// LastLoginAtUtc is a nullable DateTime rather than a DateTimeOffset.
    /// </summary>
    public sealed record CloudStaffSummary(
        Guid UserId,
        string Username,
        string DisplayName,
        string Role,
        bool IsActive,
        bool MustChangePassword,
        DateTime? LastLoginAtUtc);
}
