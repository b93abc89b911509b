/*
 * Value records: a stored assignment with a priority, a creation request whose target key may be
 * null, and an ordered ID list.
 */
using System.Collections.Generic;

namespace Obmelor.Module.Shortcuts
{
    public sealed record ShortcutAssignment(long Id, long PolicyId, ShortcutTargetKind TargetKind, string TargetKey, int Priority);

    public sealed record ShortcutAssignmentRequest(long PolicyId, ShortcutTargetKind TargetKind, string? TargetKey);

    public sealed record ShortcutReorderRequest(IReadOnlyList<long> AssignmentIds);
}
