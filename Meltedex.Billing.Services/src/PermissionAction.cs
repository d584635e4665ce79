/*
 * The four things a role may be allowed to do in a module. AppSession.Can answers each from the
 * role's permission row for the module: CanView, CanCreate, CanEdit and CanDelete. Cancelling a
 * document needs Delete.
 */
namespace Meltedex.Billing.Services;

public enum PermissionAction
{
    View,
    Create,
    Edit,
    Delete
}
