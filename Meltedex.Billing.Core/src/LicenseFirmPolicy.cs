/*
 * Turns a licence status into a firm limit and a refusal text. AllowedFirms reads the max-firms
 * entitlement and treats a missing or non-positive count as no limit; RefuseAddFirm applies that
 * limit but lets cloud subscriptions pass.
 */
namespace Meltedex.Billing.Core;

/// <summary>
/// The firm limit of a licence: how many firms may be opened on this PC, taken from the licence's
/// <c>max-firms</c> entitlement.
/// </summary>
/// <remarks>
/// A cloud subscription is not limited here.
/// </remarks>
public static class LicenseFirmPolicy
{
    /// <summary>The payload entitlement that sets how many firms a licence covers.</summary>
    public const string Capability = "max-firms";

    /// <summary>
    /// How many firms the status's licence covers: the <c>max-firms</c> count when it is positive, otherwise
    /// null. A status without a licence also gives null.
    /// </summary>
    public static int? AllowedFirms(LicenseAccessStatus status)
    {
        var license = status.License;
        if (license is null) return null;
        var firms = LicenseEntitlements.For(license).Number(Capability, 0);
        // A zero or negative count, including the 0 given as the default, gives null, which
        // RefuseAddFirm treats as no limit.
        return firms <= 0 ? null : firms;
    }

    /// <summary>
    /// A refusal message when opening one more firm would exceed what the licence covers, or null when it
    /// may proceed. <c>existingFirms</c> is the count already known.
    /// </summary>
    public static string? RefuseAddFirm(int existingFirms, LicenseAccessStatus status)
    {
        // A cloud subscription is not limited here, nor is a licence without a firm count.
        if (status.IsCloudSubscription) return null;
        if (AllowedFirms(status) is not { } allowed) return null;
        // Example: a limit of 3 lets a firm be added at 2 existing firms; at 3 it is refused with
        // the message that names both counts.
        if (existingFirms < allowed) return null;
        // A limit of one gets its own wording; each message has an English line followed by a
        // Hindi line.
        return allowed == 1
            ? "Your licence covers one firm on this PC. To keep a second firm, contact Meltedex to upgrade your plan.\n" +
              "आपका लाइसेंस इस PC पर एक फर्म के लिए है। दूसरी फर्म के लिए Meltedex से संपर्क करें।"
            : $"Your licence covers {allowed} firms on this PC, and it already has {existingFirms}. Contact Meltedex to upgrade your plan.\n" +
              $"आपका लाइसेंस इस PC पर {allowed} फर्म तक है। और फर्म के लिए Meltedex से संपर्क करें।";
    }
}
