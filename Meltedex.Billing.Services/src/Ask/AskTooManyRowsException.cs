/*
 * Exception with the fixed message too_many_rows and no extra data.
 */
namespace Meltedex.Billing.Services.Ask;

public sealed class AskTooManyRowsException : Exception
{
    public AskTooManyRowsException() : base("too_many_rows") { }
}
