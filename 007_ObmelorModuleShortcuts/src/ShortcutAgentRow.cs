/*
 * Immutable row holding one shortcut item's policy, placement, state and report time, compared by
 * value across every field.
 */
using Obmelor.Shared.Shortcuts;

namespace Obmelor.Module.Shortcuts;

public sealed record ShortcutAgentRow(
    string ItemKey,
    long PolicyId,
    string PolicyName,
    string ItemName,
    ShortcutKind Kind,
    ShortcutAction Action,
    ShortcutScope Scope,
    ShortcutLocation Location,
    string SubFolder,
    string Profile,
    ShortcutItemState? State,
    string Path,
    string Detail,
    DateTimeOffset? ReportedAt)
{
    /// <summary>
    /// Not a constructor parameter, so it is false unless set through an initializer or
    /// with-expression.
    /// </summary>
    public bool OwnedRemoved { get; init; }
}
