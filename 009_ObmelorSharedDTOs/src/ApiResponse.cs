namespace Obmelor.Shared.DTOs;

/// <summary>
/// Envelope of every REST answer: a success flag, an optional message, the data and any error codes.
/// </summary>
/// <typeparam name="T">Type of the data.</typeparam>
public class ApiResponse<T>
{
    public bool Success { get; init; }

    public string? Message { get; init; }

    public T? Data { get; init; }

    public List<string>? Errors { get; init; }

    public static ApiResponse<T> Ok(T data, string? message = null)
        => new() { Success = true, Data = data, Message = message };

    public static ApiResponse<T> Fail(string message, List<string>? errors = null)
        => new() { Success = false, Message = message, Errors = errors };

    /// <summary>
    /// A failure that still carries data. Generic so that <c>Fail(message, null)</c> binds to the
    /// errors overload rather than being ambiguous.
    /// </summary>
    public static ApiResponse<T> Fail<TData>(string message, TData data) where TData : T
        => new() { Success = false, Message = message, Data = data };
}
