using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Obmelor.Shared.Shortcuts;

namespace Obmelor.Module.Shortcuts;

/// <summary>List/read view of an uploaded icon: metadata without the raw bytes.</summary>
public sealed record ShortcutIconInfo(
    string Sha256,
    ShortcutIconFormat Format,
    int SizeBytes,
    string UploadedBy,
    DateTime UploadedAt);

/// <summary>
/// A single shortcut's reported state on one agent.
/// </summary>
public sealed record ShortcutItemStateRecord(
    Guid AgentId,
    string ItemKey,
    string Profile,
    ShortcutItemState State,
    string Path,
    string Detail,
    DateTimeOffset ReportedAt);

/// <summary>
/// Agent-level reconcile state: which policy revision the agent has applied
/// and how long the keep promise extends.
/// </summary>
public sealed record ShortcutAgentStateRecord(
    Guid AgentId,
    long? PolicyId,
    int? AppliedRevision,
    DateTimeOffset? LeaseUntil,
    DateTimeOffset ReportedAt,
    string Detail);

/// <summary>
/// Builds and parses the per-item keys that tie an agent's reported item state back to a policy.
/// </summary>
public static class ShortcutKeys
{
    /// <summary>Stable per-item key: "{policyId}:{itemId}".</summary>
    public static string Of(long policyId, long itemId) => $"{policyId}:{itemId}";

    /// <summary>
    /// Returns the policy id from a "{policyId}:{itemId}" key, or null for a null key, a key with
    /// no colon, a leading colon or a non-numeric prefix. "12:7" gives 12; ":7" and "x:7" give
    /// null.
    /// </summary>
    public static long? PolicyOf(string key)
    {
        var colon = key?.IndexOf(':') ?? -1;
        // Only the part before the first colon is parsed, so anything after it is ignored.
        return colon > 0 && long.TryParse(key!.AsSpan(0, colon), out var id) ? id : null;
    }
}

/// <summary>Another policy already uses this name; the caller picks a new one.</summary>
public sealed class ShortcutsDuplicatePolicyNameException : Exception
{
    public ShortcutsDuplicatePolicyNameException(string name)
        : base($"A shortcut policy named '{name}' already exists.") { }
}

/// <summary>Thrown for user-visible authorization failures.</summary>
public sealed class ShortcutsForbiddenException : Exception
{
    public ShortcutsForbiddenException(string message) : base(message) { }
}
