namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Thrown when a policy name is already taken: trimmed and case-insensitive, as BitlockerPolicyRules.SameName compares.
/// </summary>
public sealed class BitlockerDuplicatePolicyNameException(string name)
    : InvalidOperationException($"A BitLocker policy named '{name}' already exists.");
