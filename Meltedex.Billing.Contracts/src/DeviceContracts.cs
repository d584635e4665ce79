/*
 * Defines the messages and header a desktop uses to register a workstation with the licensing
 * server. The desktop sends a DeviceRegistrationRequest, and on its calls sends
 * DeviceCapabilities.HeaderValue under the Header name. The server replies with a
 * DeviceRegistrationResponse that carries the firm and device identity, an offline lease expiry,
 * and one DocumentSeriesLease per reserved number range. HeaderValue is built once from ThisBuild
 * when the type is first used, so adding a token to ThisBuild changes the header automatically.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>Capability tokens sent by each desktop build.</summary>
public static class DeviceCapabilities
{
    /// <summary>Ledger/bank/audit changes carry paired bill and payment-account rows.</summary>
    public const string BillPaymentAccount = "bill-payment-account";
    /// <summary>Voucher and cheque mutations carry legacy-compatible party-bill proof.</summary>
    public const string VoucherProof = "voucher-proof-v1";

    /// <summary>Desktop can replay accepted retired-ledger mutations locally.</summary>
    public const string RetiredLedgerReplay = "retired-ledger-replay-v1";

    /// <summary>This build has the matching local model/migration/UI slice.</summary>
    public const string BillBank = "bill-bank-v1";

    /// <summary>HTTP request header carrying the capability token list.</summary>
    public const string Header = "X-Meltedex-Capabilities";

    /// <summary>Capabilities this build advertises.</summary>
    public static IReadOnlyList<string> ThisBuild { get; } =
    [
        BillPaymentAccount,
        VoucherProof,
        RetiredLedgerReplay,
        // proves invariant-preserving bill-bank v1 plus build-specific
        // desktop code is present.
        BillBank,
    ];

    /// <summary>This build's advertised capabilities as the one space-delimited
    /// value sent on both desktop control-plane calls. Generated here so the
    /// first trial claim and every later proof refresh cannot drift apart.</summary>
    public static string HeaderValue { get; } = string.Join(' ', ThisBuild);
}

/// <summary>
/// Only DeviceId and DisplayName are required. Every later parameter has a default, so positional
/// callers can leave them out. Capabilities is a list separate from the header string, and a sender
/// may fill it from DeviceCapabilities.ThisBuild.
/// </summary>
public sealed record DeviceRegistrationRequest(
    Guid DeviceId,
    string DisplayName,
    string? DeviceCredential = null,
    // Null deliberately leaves an existing device's recorded shape alone.
    string? DeviceKind = null,
    // Optional field at the end: an older desktop omitting it deserializes to
    // false.
    bool AcceptsFollowingYear = false,
    // The desktop's stable per-machine fingerprint.
    string? MachineKey = null,
    // Null is an ordinary expansion. A build that supports hardware replacement
    // supplies the device being retired by this same machine.
    Guid? ReplacesDeviceId = null,
    // The desktop's capability tokens for pre-registration suppression.
    IReadOnlyList<string>? Capabilities = null)
{
    /// <summary>
    /// Replaces the record's generated ToString, so logging or interpolating a request prints only
    /// the type name and never DeviceCredential or MachineKey. Equality still compares every
    /// member.
    /// </summary>
    public override string ToString() => nameof(DeviceRegistrationRequest);
}

/// <summary>
/// Entitlement defaults to null and BillAccountChoiceEnabled to false when the caller leaves them
/// out. DocumentSeries holds one lease per reserved range.
/// </summary>
public sealed record DeviceRegistrationResponse(
    Guid FirmId,
    Guid DeviceId,
    string DeviceCode,
    DateTimeOffset ServerUtc,
    DateTimeOffset OfflineLeaseExpiresAtUtc,
    IReadOnlyList<DocumentSeriesLease> DocumentSeries,
    DesktopEntitlementEnvelope? Entitlement = null,
    bool BillAccountChoiceEnabled = false)
{
    /// <summary>
    /// As with the request, string output shows only the type name, keeping the firm, device code
    /// and lease values out of logs.
    /// </summary>
    public override string ToString() => nameof(DeviceRegistrationResponse);
}

/// <summary>
/// One leased document-number series. A non-zero FinancialYearSyncId
/// identifies the exact financial year being leased; label dates alone cannot
/// distinguish two years that share a calendar period.
/// </summary>
public sealed record DocumentSeriesLease(
    Guid AssignmentId,
    string FinancialYearLabel,
    DateOnly FinancialYearStart,
    DateOnly FinancialYearEnd,
    string DocumentType,
    string SeriesKey,
    string Prefix,
    string Suffix,
    int PadWidth,
    int NextNumber,
    DateTimeOffset ValidFromUtc,
    DateTimeOffset ValidUntilUtc,
    Guid FinancialYearSyncId = default);
