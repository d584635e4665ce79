/*
 * Contract for a firm's consent to send its questions to the cloud interpreter: whether it stands
 * against the current disclosure text, granting it, and taking it back.
 */
namespace Meltedex.Billing.Services.Ask;

public interface IAskCloudConsent
{
    bool Granted(Guid cloudFirmId);

    void Grant(Guid cloudFirmId, string grantedBy);

    void Revoke(Guid cloudFirmId);
}
