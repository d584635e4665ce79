namespace Meltedex.Billing.Data;

/// <summary>
/// Evaluates whether the current execution context may persist billing changes.
/// </summary>
public interface IBillingWriteAuthorization
{
    /// <summary>
    /// True when writes are permitted for the current request or operation.
    /// </summary>
    bool CanWrite { get; }

    /// <summary>
    /// Safe denial message when <see cref="CanWrite" /> is false.
    /// </summary>
    string DenialMessage { get; }
}
