/*
 * Carries a status, and for Response<T> a value. The implicit conversions let a method return a
 * bare value, which gets status Ok, or a bare status.
 */
namespace CyvaRio.Infra.Communication;

public class Response<T>
{
    public ResponseStatus Status { get; set; }

    public T? Value { get; set; }

    public static implicit operator Response<T>(T value) => new() { Status = ResponseStatus.Ok, Value = value };
    /// <summary>
    /// A status-only response leaves Value at default(T), so callers check Status before reading
    /// Value.
    /// </summary>
    public static implicit operator Response<T>(ResponseStatus status) => new() { Status = status };
}

public class Response
{
    public ResponseStatus Status { get; set; }

    public static implicit operator Response(ResponseStatus status) => new() { Status = status };
}
