using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

/// <summary>
/// The cloud's answer for one account once its password is right: what
/// this computer is registered as, what is registered against it, the
/// device allowance, and whether its books have been begun.
/// </summary>
public sealed record CloudActivationCheck(DesktopActivationCheckResponse? Answer)
{
    /// <summary>
    /// The devices the caller may turn out instead: those registered
    /// with no kind or with the kind "Desktop"; empty when there is no
    /// answer.
    /// </summary>
    public IReadOnlyList<DesktopActivationDevice> Replaceable =>
        Answer?.Devices.Where(x => x.DeviceKind is null or "Desktop").ToList() ?? [];

    /// <summary>True when one of the replaceable devices is this same
    /// computer, or when this computer may not join without replacing
    /// one and there are devices to offer.</summary>
    public bool ShouldAskWhichItReplaces =>
        Replaceable.Any(x => x.SameComputer) || (!MayAddWithoutReplacing && Replaceable.Count > 0);

    /// <summary>True when this computer may join without turning
    /// another one out: the allowance has room, or this computer is
    /// already among those registered. False means a device id must be
    /// named, or the book is not registered at all.</summary>
    public bool MayAddWithoutReplacing =>
        Answer is null || Answer.ThisDeviceRegistered || Answer.DevicesInUse < Answer.MaximumDevices;

    /// <summary>
    /// True once the account's books have been begun; false when there
    /// is no answer or the cloud still awaits the first opening.
    /// </summary>
    public bool BooksBegun => Answer is not null
        && !string.Equals(Answer.OpeningState, "AwaitingOpening", StringComparison.Ordinal);
}
