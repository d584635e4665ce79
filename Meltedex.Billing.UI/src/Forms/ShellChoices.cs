/*
 * What the program does after a start-up window or the main window closes. StartChoiceForm reports
 * the welcome screen's pick as a StartChoice, which LicenseGate turns into a start path; the main
 * window reports through Next whether Program exits, shows the login again or goes on with a user
 * the shell already signed in. The default of each is the plain exit.
 */
namespace Meltedex.Billing.UI.Forms;

/// <summary>What the welcome screen asked for; Exit when it closed without a pick.</summary>
public enum StartChoice
{
    Exit,
    OfflineTrial,
    CloudTrial,
    Cloud,
    ActivationKey,
}

/// <summary>Set on the main window before it closes, read by Program's login loop.</summary>
public enum ShellNext
{
    Exit,
    SignIn,
    SignedIn,
}
