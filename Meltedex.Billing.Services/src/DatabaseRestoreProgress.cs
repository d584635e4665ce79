/*
 * Carries a restore's stage, a detail text and an optional percentage.
 */
namespace Meltedex.Billing.Services;

public sealed record DatabaseRestoreProgress(DatabaseRestoreStage Stage, string Detail, int? Percent = null);
