using Obmelor.Shared.Shortcuts;

namespace Obmelor.Module.Shortcuts;

/// <summary>A stored shortcut policy with its items, in <c>Ordinal</c> order.</summary>
public sealed record ShortcutPolicyRecord
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public bool Enabled { get; init; }
    /// <summary>Goes up by one on every change to the policy or its items; the agent reports the one it applied.</summary>
    public int Revision { get; init; }
    public string CreatedBy { get; init; } = "";
    public DateTime CreatedAt { get; init; }
    public string? ModifiedBy { get; init; }
    public DateTime? ModifiedAt { get; init; }
    public IReadOnlyList<ShortcutItemRecord> Items { get; init; } = [];

    /// <summary>The enabled items in <c>Ordinal</c> order: what an agent under the policy is sent.</summary>
    public IEnumerable<ShortcutItemRecord> SentItems() => Items.Where(i => i.Enabled).OrderBy(i => i.Ordinal);
}

/// <summary>The editable policy fields.</summary>
public sealed record ShortcutPolicyRequest
{
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public bool Enabled { get; init; } = true;
}

/// <summary>One stored shortcut item of a policy (a row of <c>Mod_shortcuts_Items</c>).</summary>
public sealed record ShortcutItemRecord
{
    public long Id { get; init; }
    public long PolicyId { get; init; }
    public int Ordinal { get; init; }
    public bool Enabled { get; init; }
    public ShortcutOs Os { get; init; }
    public ShortcutKind Kind { get; init; }
    public ShortcutAction Action { get; init; }
    public ShortcutScope Scope { get; init; }
    public ShortcutLocation Location { get; init; }
    public string Name { get; init; } = "";
    public string SubFolder { get; init; } = "";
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
