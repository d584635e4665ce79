/*
 * Raises a whole-file import failure, keeping the read-back message and a separate code.
 */
namespace Meltedex.Billing.Api.Import;

/// <summary>
/// A problem with the *file* as a whole — the single sentence the driver reads back, with a
/// stable code beside it.
/// </summary>
public sealed class ImportFileException : Exception
{
    public ImportFileException(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Set once by the constructor and never changes.
    /// </summary>
    public string Code { get; }
}
