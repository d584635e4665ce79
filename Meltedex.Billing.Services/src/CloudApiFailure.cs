/*
 * The classes a failed cloud call falls into. CloudApiClient maps every transport error and
 * HTTP status to one of them, and the callers word their messages from the class together with
 * the server's error code.
 */
namespace Meltedex.Billing.Services;

public enum CloudApiFailure
{
    None,
    /// <summary>No usable cloud address, link or transport on this PC.</summary>
    Unconfigured,
    /// <summary>The cloud could not be reached (name, connection or secure channel).</summary>
    Network,
    /// <summary>The cloud did not answer within the time allowed.</summary>
    Timeout,
    /// <summary>The sign-in, token or device proof was not accepted (401 or 403).</summary>
    Authentication,
    /// <summary>Too many requests (429).</summary>
    Throttled,
    /// <summary>The cloud failed or is unavailable (5xx).</summary>
    Server,
    /// <summary>The cloud refused the request (any other 4xx, or a route it does not have).</summary>
    Refused,
    /// <summary>The cloud answered 404 naming what it could not find.</summary>
    NotFound,
    /// <summary>The reply could not be read.</summary>
    Protocol,
}
