/*
 * A titled, ordered walkthrough, gated by a module permission and matched by trigger phrases.
 */
namespace Meltedex.Billing.Services;

public sealed record CoachTour(
    string Id,
    string TitleKey,
    string ModuleKey,
    PermissionAction RequiredAction,
    IReadOnlyList<string> Triggers,
    IReadOnlyList<CoachStep> Steps);
