namespace Meltedex.Billing.Services;

/// <summary>
/// What a GSTR-2B portal import produced, for display/logging. Not an
/// exception or error path — every count here is a successful import; a
/// failure (wrong file type/period, or a portal/offline mismatch) throws
/// instead, and <see cref="Duplicate"/> means the content hash already
/// exists for this recipient+period so nothing new was written.
/// </summary>
public sealed record Gstr2bImportResult(
    int ImportId,
    string ReturnPeriod,
    int DocumentCount,
    int Exact,
    int Partial,
    int PortalOnly,
    int Ambiguous,
    int Unsupported,
    bool Duplicate,
    string? RecipientGstin = null);
