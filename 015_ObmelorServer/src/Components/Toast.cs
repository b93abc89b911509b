/*
 * An immutable notice; ModuleToasts.Dismiss removes this exact instance by reference.
 */
namespace Obmelor.Server.Components;

/// <summary>One notice.</summary>
public sealed class Toast(string message, bool isError)
{
    public string Message { get; } = message;

    public bool IsError { get; } = isError;
}
