/*
 * The signed-in state a service reads: who is working, in which firm and financial year, and
 * whether that user may do an action in a module. AppSession is the one implementation; the
 * container hands out the same AppSession object under this interface.
 */
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>The user, company and financial year a service call runs for.</summary>
public interface IExecutionContext
{
    User? CurrentUser { get; }

    Company? CurrentCompany { get; }

    FinancialYear? CurrentFinancialYear { get; }

    bool IsLoggedIn { get; }

    /// <summary>True when the current user may take <paramref name="action"/> in the module.</summary>
    bool Can(string moduleKey, PermissionAction action);
}
