/*
 * Holds the signed-in user, company and financial year as settable properties and answers
 * permission checks from them. Can applies three gates in order: the licence must allow writes for
 * anything but View, the system Admin role passes everything, and other roles need a module
 * permission row with the matching flag.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using System.Linq;

namespace Meltedex.Billing.Services;

/// <summary>
/// In-memory holder for the signed-in user, active company and financial year.
/// </summary>
public class AppSession : IExecutionContext
{
    public User? CurrentUser { get; set; }

    public Company? CurrentCompany { get; set; }

    public FinancialYear? CurrentFinancialYear { get; set; }

    public bool IsLoggedIn => CurrentUser != null;

    /// <summary>True when the current session was entered with a PIN (quick switch),
    /// false when the user signed in with their password.</summary>
    public bool SignedInWithPin { get; set; }

    /// <summary>
    /// False when no company is selected.
    /// </summary>
    public bool IsPharma => CurrentCompany?.BusinessType == BusinessType.Pharmacy;

    /// <summary>
    /// Quantities are whole units only when the active company is Pharma.
    /// </summary>
    public bool WholeQuantityOnly => IsPharma;

    public bool Can(string moduleKey, PermissionAction action)
    {
        // An activation that is not current is read-only.
        if (action != PermissionAction.View && !LicenseRuntime.CanWrite)
            return false;

        // The seeded Admin role always has every permission.
        Role? role = CurrentUser?.Role;
        // Needs both IsSystem and the exact name, so a user-made role called Admin gets no bypass;
        // this runs after the licence gate, so Admin is read-only too when writes are blocked.
        if (role is { IsSystem: true, Name: "Admin" })
            return true;

        // No user, role or matching row means denial; with duplicate rows for one module, the
        // first one found decides.
        RolePermission? perm = CurrentUser?.Role?.Permissions?.FirstOrDefault(p => p.ModuleKey == moduleKey);
        if (perm == null)
            return false;
        return action switch
        {
            PermissionAction.View => perm.CanView,
            PermissionAction.Create => perm.CanCreate,
            PermissionAction.Edit => perm.CanEdit,
            PermissionAction.Delete => perm.CanDelete,
            _ => false
        };
    }
}
