/*
 * Facts about how this copy of the program was installed. A copy put in place by the setup
 * program has the setup's uninstaller beside it and updates itself; a copy run from anywhere else
 * (a build folder, a copied folder) leaves updating to whoever put it there. The publisher is the
 * Windows signer of the running program, so an update is accepted only from the same signer.
 */
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

internal static class DesktopInstall
{
    /// <summary>The folder the running program was started from.</summary>
    public static string Folder => AppContext.BaseDirectory;

    /// <summary>True for a copy the setup program installed (its uninstaller lies beside it).</summary>
    public static bool UpdatesItself => File.Exists(Path.Combine(Folder, "unins000.exe"));

    /// <summary>
    /// The signer of the running program; empty for an unsigned build, which leaves only the signed
    /// release manifest to vouch for an update.
    /// </summary>
    public static string Publisher(IAuthenticodeSigner signer) =>
        Environment.ProcessPath is { } self ? signer.SignerOf(self) ?? "" : "";

    /// <summary>
    /// Where a downloaded update is handed to the helper that installs it. It lies under the
    /// machine's program data, which the elevated helper reads after the program has closed.
    /// </summary>
    public static string UpdateDropFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalrovioBilling", "UpdateDrop");
}
