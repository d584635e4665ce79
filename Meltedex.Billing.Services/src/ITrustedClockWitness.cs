/*
 * Receives every server time the cloud hands this PC, so a host can keep a trusted clock
 * reading. NoTrustedClockWitness ignores them; the desktop host feeds the licence clock.
 */
namespace Meltedex.Billing.Services;

public interface ITrustedClockWitness
{
    void ServerTimeObserved(DateTime serverUtc);
}
