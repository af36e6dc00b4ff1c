/*
 * Success-or-failure values carrying an Error; the generic form adds a value that reads as default
 * whenever the result failed.
 */
namespace TorvoTec.Cuenta.Common;

internal sealed record Error(string Code, string Message)
{
    /// <summary>
    /// Success results carry this error with an empty code and message.
    /// </summary>
    public static readonly Error None = new(string.Empty, string.Empty);

    public static Error Unexpected(string message) => new("Unexpected", message);
}

internal class Result
{
    protected Result(bool isSuccess, Error error)
    {
        IsSuccess = isSuccess;
        Error = error;
    }

    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;
    public Error Error { get; }

    public static Result Success() => new(true, Error.None);
    public static Result Failure(Error error) => new(false, error);
}

internal sealed class Result<T> : Result
{
    private readonly T? _value;

    private Result(T value) : base(true, Error.None) => _value = value;
    private Result(Error error) : base(false, error) { }

    /// <summary>
    /// A failure never exposes a stored value: Result&lt;int&gt;.Failure(e).Value is 0, and for
    /// reference types it is null.
    /// </summary>
    public T? Value => IsSuccess ? _value : default;
    public static Result<T> Success(T value) => new(value);
    public static Result<T> Failure(Error error) => new(error);
}
