/*
 * Holds a pending cloud activation in static state for the next screen to read, and builds a
 * provisional status that keeps only the given licence and marks authority as missing.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

// One-shot handoff from the activation form to the shell that opens next.
internal static class CloudActivationSession
{
    public static PendingCloudActivation? Pending { get; set; }

    public static LicenseAccessStatus ProvisionalStatus(LicenseAccessStatus licence) => new(
        LicenseAccessMode.New,
        licence.License,
        null,
        0,
        null,
        false,
        LicenseAuthority.Missing);
}
