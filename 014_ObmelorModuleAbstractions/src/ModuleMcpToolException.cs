namespace Obmelor.Module.Abstractions;

/// <summary>
/// A tool call that cannot be done; the message goes back to the caller as the tool's error.
/// </summary>
public sealed class ModuleMcpToolException : Exception
{
    public ModuleMcpToolException(string message) : base(message)
    {
    }
}
