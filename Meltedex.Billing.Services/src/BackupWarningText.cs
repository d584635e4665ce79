/*
 * Picks one of two fixed warning sentences depending on whether a cloud account is linked.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// Warning text shown when the data has no separate backup set up.
/// </summary>
public static class BackupWarningText
{
    public static string For(bool cloudLinked)
        => cloudLinked
            ? "Set up a separate backup in Tools. Changes not yet synced remain on this PC."
            : "Set up an off-device backup in Tools to protect this PC's data.";
}
