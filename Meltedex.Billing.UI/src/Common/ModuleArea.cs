/*
 * The permission-area keys the screens pass to AppSession.Can, named once.
 */
namespace Meltedex.Billing.UI.Common;

public static class ModuleArea
{
    public const string AccountsReports = "AccountsReports";
    public const string CompanySetup = "CompanySetup";
}
