/*
 * Exception with the fixed message too_many_groups and no extra data.
 */
namespace Meltedex.Billing.Services.Ask;

public sealed class AskTooManyGroupsException : Exception
{
    public AskTooManyGroupsException() : base("too_many_groups") { }
}
