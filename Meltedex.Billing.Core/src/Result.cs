/*
 * Carries success or failure with an error message, and for Result<T> a value; callers check
 * Success before reading the rest.
 */
namespace Meltedex.Billing.Core;

public class Result
{
    public bool Success { get; protected set; }
    public string? Error { get; protected set; }

    public static Result Ok() => new() { Success = true };

    public static Result Fail(string error) => new() { Success = false, Error = error };
}

public class Result<T> : Result
{
    /// <summary>
    /// Left at default on failure.
    /// </summary>
    public T Value { get; private set; } = default!;

    public static Result<T> Ok(T value) => new() { Success = true, Value = value };

    public static new Result<T> Fail(string error) => new() { Success = false, Error = error };
}
