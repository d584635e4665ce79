/*
 * A configured account must sign in again when paused for it or its session expired; absent,
 * unconfigured or half-set-up accounts never must.
 */
namespace Meltedex.Billing.Services;

public static class CloudSignInNeed
{
    public static bool Required(CloudAccountStatus? account, bool pausedForSignIn) =>
        account is not (null or { State: CloudConnectionState.NotLinked or CloudConnectionState.SetupIncomplete })
        && (pausedForSignIn || account.State is CloudConnectionState.SessionExpired);
}
