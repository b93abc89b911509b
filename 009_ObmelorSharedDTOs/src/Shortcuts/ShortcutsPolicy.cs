namespace Obmelor.Shared.Shortcuts;

/// <summary>
/// The server's "policy" message to one agent: the effective shortcut set, stamped with the
/// enforcement switch and the lease. An agent no policy reaches gets one with no PolicyId and no
/// items, so it removes what it placed.
/// </summary>
public sealed record ShortcutsPolicy
{
    public long? PolicyId { get; init; }
    public int? Revision { get; init; }
    public string? PolicyName { get; init; }
    public bool EnforcementEnabled { get; init; }
    /// <summary>Until when the agent keeps the managed shortcuts without hearing from the server.</summary>
    public DateTimeOffset LeaseUntil { get; init; }
    public IReadOnlyList<ShortcutsPolicyItem> Items { get; init; } = [];
    /// <summary>The icons the items name, each once.</summary>
    public IReadOnlyList<ShortcutsPolicyIcon> Icons { get; init; } = [];
}

/// <summary>One enabled item of the pushed set; <see cref="Key"/> is "{policyId}:{itemId}".</summary>
public sealed record ShortcutsPolicyItem
{
    public string Key { get; init; } = "";
    public ShortcutOs Os { get; init; }
    public ShortcutKind Kind { get; init; }
    public ShortcutAction Action { get; init; }
    public ShortcutScope Scope { get; init; }
    public ShortcutLocation Location { get; init; }
    public string Name { get; init; } = "";
    public string? SubFolder { get; init; }
    public string? FullPath { get; init; }
    public string Target { get; init; } = "";
    public string? Arguments { get; init; }
    public string? WorkingDirectory { get; init; }
    public string? Comment { get; init; }
    public string? IconSha256 { get; init; }
    public int? IconIndex { get; init; }
    public string? Hotkey { get; init; }
    public ShortcutRunStyle? RunStyle { get; init; }
    public bool OnlyIfTargetExists { get; init; }
    public bool RemoveWhenNotApplied { get; init; }
}

/// <summary>An icon's bytes (base64 on the wire) under its lowercase hex SHA-256.</summary>
public sealed record ShortcutsPolicyIcon(string Sha256, ShortcutIconFormat Format, byte[] Content);
