/*
 * Ties ledger write permission to the licence runtime: CanWrite follows LicenseRuntime.CanWrite,
 * and every refusal shows one fixed message.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Data;

/// <summary>
/// The desktop's authorization gate: the licence state decides whether the
/// ledger may be written.
/// </summary>
public sealed class LicenceBillingWriteAuthorization : IBillingWriteAuthorization
{
    public bool CanWrite => LicenseRuntime.CanWrite;

    /// <summary>
    /// Constant text, the same whatever made CanWrite false.
    /// </summary>
    public string DenialMessage =>
        "Cannot save new entries. Check your licence. A valid expired key still lets you view and export your books.";
}
