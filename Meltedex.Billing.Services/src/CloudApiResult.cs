/*
 * Holds a cloud call's outcome as success, value, failure class and optional server error code,
 * with factories for success, failure and network errors.
 */
namespace Meltedex.Billing.Services;

using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

/// <summary>A cloud call's outcome, classified so a caller can say what comes next.</summary>
public sealed record CloudApiResult<T>(bool Success, T? Value, CloudApiFailure Failure, string? ErrorCode)
{
    public static CloudApiResult<T> Ok(T value) => new(true, value, CloudApiFailure.None, null);
    public static CloudApiResult<T> Fail(CloudApiFailure failure, string? code = null) => new(false, default, failure, code);

    /// <summary>True only when the network error proves the request never left this PC
    /// (DNS, connection refused or a failed secure connection) - the request therefore cannot
    /// have been received.</summary>
    public bool NotSent { get; init; }

    /// <summary>
    /// Keeps the Network class and sets NotSent only for name resolution, connection and secure
    /// connection errors; any other transport error leaves it false, so the request may have
    /// arrived.
    /// </summary>
    public static CloudApiResult<T> NetworkFailure(HttpRequestException exception) => Fail(
        CloudApiFailure.Network) with
    { NotSent = exception.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError };

    public override string ToString() => $"CloudApiResult<{typeof(T).Name}>({Failure})";
}
