using System;

namespace Obmelor.Module.Sysmon;

/// <summary>
/// Thrown when a structured edit command cannot be applied.
/// </summary>
public sealed class SysmonEditException : Exception
{
    /// <summary>
    /// Omitting commandIndex gives -1, so only an explicitly passed index identifies a batch
    /// command.
    /// </summary>
    public SysmonEditException(string message, int commandIndex = -1) : base(message)
        => CommandIndex = commandIndex;

    /// <summary>Zero-based index of the failing command in the batch, or -1 when not batch-specific.</summary>
    public int CommandIndex { get; }
}
