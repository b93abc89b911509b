namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Thrown when a policy name collides with the unique index on Policies.Name.
/// </summary>
public sealed class BitlockerDuplicatePolicyNameException(string name)
    : InvalidOperationException($"A BitLocker policy named '{name}' already exists.");
