using System.IO;
using System.Windows.Forms;
using Meltedex.Billing.Core;
using Meltedex.Billing.UI.Forms;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Controls product access.
/// Offline licences and cloud entitlements decide whether the product may start.
/// </summary>
public static class LicenseGate
{
    readonly static SteadyClock Steady = new();

    /// <summary>Where the single activation key is kept.</summary>
    public static string LicensePath
        => Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
            "DalrovioBilling",
            "license.key");

    /// <summary>
    /// Shows the activation window if this PC has no valid licence.
    /// Returns true only when the product may start.
    /// </summary>
    public static bool EnsureActivated()
    {
        string machineId = MachineFingerprint.Current();
        var access = RefreshAccess();
        if (access.CanStart) return true;

        if (access.ClockRollbackDetected)
        {
            MessageBox.Show(
                access.Error +
                "\n\nYour saved business data is unchanged.",
                "Check computer date and time",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        if (HoldsCloudDesktopEntitlement())
            return true;

        // A first-time machine with no licence at all gets asked
        // how it wants to start: a cloud account, an offline trial, or a
        // key it already holds.
        bool startOfflineTrial = false;

        if (!File.Exists(LicensePath))
        {
            switch (StartFromChoice())
            {
                case StartOutcome.UseActivationKey:
                    startOfflineTrial = false;
                    break;

                case StartOutcome.StartOfflineTrial:
                    startOfflineTrial = true;
                    break;

                case StartOutcome.CloudReady:
                    return true;

                default:
                    return false;
            }
        }

        using var form = new ActivationForm(
            machineId,
            access.Error)
        {
            StartTrialOnShow = startOfflineTrial
        };

        if (form.ShowDialog() != DialogResult.OK) return false;

        return RefreshAccess().CanStart ||
            CloudActivationSession.Pending != null;
    }

    public static LicenseAccessStatus RefreshAccess(
        DateTime? utcNow = null)
    {
        string? key = null;
        try
        {
            if (File.Exists(LicensePath))
                key = File.ReadAllText(LicensePath);
        }
        catch
        {
        }

        string machineId = MachineFingerprint.Current();
        LicenseClockReading clock =
            LicenseClockStore.Read(machineId);
        if (clock.Damaged && !_clockRepairAttempted)
        {
            _clockRepairAttempted = true;
            UiErrorReporter.Log(
                new InvalidOperationException(
                    "The protected licence clock could not be read (" +
                    clock.Detail + ")."),
                "Replaced an unreadable protected licence clock");
            if (!LicenseClockStore.QuarantineUnreadable())
            {
                UiErrorReporter.Log(
                    new IOException(
                        "The unreadable licence clock could not be moved aside."),
                    "Replaced an unreadable protected licence clock");
            }
        }
        var access = LicenseAccessPolicy.Evaluate(
            key,
            machineId,
            LicenseProduct.TrustedPublicKeys,
            LicenseProduct.TrialPublicKeys,
            utcNow ?? DateTime.UtcNow,
            clock.LastSeenUtc);
        var authority = FirmAuthority;
        if (authority != null) access = authority(access);
        LicenseRuntime.Update(access);

        if (_trustedClockUpdatesEnabled && access.CanStart)
        {
            AdvanceTrustedClock(
                machineId,
                utcNow ?? DateTime.UtcNow);
        }

        return access;
    }

    /// <summary>
    /// Optional hook that adjusts the evaluated access before it is published.
    /// Null when unset.
    /// </summary>
    public static Func<LicenseAccessStatus, LicenseAccessStatus>?
        FirmAuthority { get; set; }

    /// <summary>Result of the start-up question.</summary>
    private enum StartOutcome
    {
        UseActivationKey,
        StartOfflineTrial,
        CloudReady,
        Abort
    }

    /// <summary>
    /// Shows the three-way start-up question (activation key / offline
    /// trial / cloud account) and performs the chosen route. A cloud
    /// window closed without signing in asks the question again.
    /// </summary>
    private static StartOutcome StartFromChoice()
    {
        while (true)
        {
            using var choice = new StartChoiceForm();
            choice.ShowDialog();

            switch (choice.Choice)
            {
                case StartChoice.ActivationKey:
                    return StartOutcome.UseActivationKey;

                case StartChoice.OfflineTrial:
                    return StartOutcome.StartOfflineTrial;

                case StartChoice.Cloud:
                case StartChoice.CloudTrial:
                    using (var cloud = new CloudActivationForm
                    {
                        StartWithSignup =
                            choice.Choice == StartChoice.CloudTrial
                    })
                    {
                        if (cloud.ShowDialog() != DialogResult.OK)
                            continue; // back to the question

                        return RefreshAccess().CanStart ||
                            CloudActivationSession.Pending != null
                             ? StartOutcome.CloudReady
                             : StartOutcome.Abort;
                    }

                default:
                    return StartOutcome.Abort;
            }
        }
    }

    static bool HoldsCloudDesktopEntitlement()
    {
        try
        {
            string directory =
                Meltedex.Billing.Services.FileDesktopEntitlementStore
                    .DefaultDirectory;

            return Directory.Exists(directory) &&
                Directory
                    .EnumerateFiles(
                        directory,
                        "*.entitlement.v1.json")
                    .Any();
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    static bool _trustedClockUpdatesEnabled;
    static bool _clockRepairAttempted;

    /// <summary>
    /// Enables trusted-clock observation for this process.
    /// </summary>
    public static void EnableTrustedClockUpdates(
        DateTime? utcNow = null)
    {
        _trustedClockUpdatesEnabled = true;

        if (LicenseRuntime.Current.CanStart)
        {
            AdvanceTrustedClock(
                MachineFingerprint.Current(),
                utcNow ?? DateTime.UtcNow);
        }
    }

    static void AdvanceTrustedClock(
        string machineId,
        DateTime utcNow)
    {
        if (!Steady.Observe(utcNow, Environment.TickCount64)) return;
        try
        {
            LicenseClockStore.Advance(machineId, utcNow);
        }
        catch (Exception ex)
        {
            UiErrorReporter.Log(
                ex,
                "Could not update the protected licence clock");
        }
    }

    /// <summary>
    /// Records a server-provided UTC time in the protected licence clock,
    /// provided it lies within the rollback tolerance of the PC's own clock.
    /// </summary>
    public static void ObserveServerTime(DateTime serverUtc, DateTime? pcUtc = null)
    {
        DateTime server = serverUtc.Kind == DateTimeKind.Utc
            ? serverUtc : serverUtc.ToUniversalTime();
        DateTime pc = pcUtc ?? DateTime.UtcNow;
        if (server == default || (pc - server).Duration() >
            LicenseAccessPolicy.ClockRollbackTolerance) return;
        string machineId = MachineFingerprint.Current();
        try
        {
            LicenseClockStore.Advance(machineId, server);
        }
        catch (Exception ex)
        {
            UiErrorReporter.Log(ex,
                "Could not record the cloud's time in the protected licence clock");
        }
    }

    /// <summary>
    /// Renew reuses the start-up activation window with the current access
    /// state. Returns true only when the result is a licensed mode.
    /// </summary>
    public static bool TryRenew(IWin32Window? owner = null)
    {
        string machineId = MachineFingerprint.Current();

        using var form = new ActivationForm(
            machineId,
            null,
            currentLicence: LicenseRuntime.Current);

        bool ok = owner == null
            ? form.ShowDialog() == DialogResult.OK
            : form.ShowDialog(owner) == DialogResult.OK;

        return ok &&
               RefreshAccess().Mode == LicenseAccessMode.Active;
    }

    /// <summary>
    /// Validates an offline licence key and, only when it is valid, stores
    /// it for this PC.
    /// </summary>
    public static LicenseValidation ValidateAndSave(
        string activationKey,
        string machineId)
    {
        var result = OfflineLicense.Validate(
            activationKey,
            machineId,
            LicenseProduct.TrustedPublicKeys,
            LicenseProduct.TrialPublicKeys,
            DateTime.UtcNow);

        if (!result.IsValid)
            return result;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
            string trimmedKey = new(
                activationKey.Where(c => !char.IsWhiteSpace(c)).ToArray());
            DurableFile.Write(
                LicensePath,
                System.Text.Encoding.UTF8.GetBytes(trimmedKey));
            LicenseRuntime.Update(
                LicenseAccessPolicy.Evaluate(
                    trimmedKey,
                    machineId,
                    LicenseProduct.TrustedPublicKeys,
                    LicenseProduct.TrialPublicKeys,
                    DateTime.UtcNow));
            return result;
        }
        catch (Exception ex)
        {
            return LicenseValidation.Invalid(
                UiErrorReporter.ReportReadOnly(
                    ex,
                    "The license is valid, but it could not be saved"));
        }
    }
}
