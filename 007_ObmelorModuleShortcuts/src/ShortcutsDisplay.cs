using Obmelor.Server.Services;
using Obmelor.Shared.Shortcuts;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// Everything about how a row's state and refusal are WORDED and styled, shared
/// by the tabs that show it - so "Not applied" reads the same wherever it
/// appears, and a new state or refusal code is learned in one place.
/// </summary>
internal static class ShortcutsDisplay
{
    /// <summary>The state's chip class.</summary>
    public static string StateClass(ShortcutItemState? state) => state switch
    {
        ShortcutItemState.Applied or ShortcutItemState.Absent => "sc-chip sc-ok",
        ShortcutItemState.Skipped or ShortcutItemState.Failed => "sc-chip sc-bad",
        ShortcutItemState.Superseded => "sc-chip sc-sup",
        _ => "sc-chip",
    };

    /// <summary>The state's display key - kept apart so styling and wording can change independently.</summary>
    public static string StateKey(ShortcutItemState? state) =>
        state is null ? "Shortcuts.State.NotReported" : $"Shortcuts.State.{state}";

    /// <summary>
    /// Renders a refusal for the person reading it.
    ///
    /// The agent ships CODES - "NoFolder", "BadSubFolder:../x",
    /// "ReadBackMismatch: Created directory but did not find: foo". The known
    /// ones are spelled out here, joined in the order the agent recorded them,
    /// and the tail a code may carry is kept verbatim after the localised part.
    /// </summary>
    public static string? Detail(ILocalizationService loc, ShortcutItemState? state, string? detail)
    {
        var failed = state is ShortcutItemState.Skipped or ShortcutItemState.Failed;
        if (string.IsNullOrWhiteSpace(detail))
        {
            // Only Skipped and Failed rows need a reason, so any other state with no detail shows
            // nothing.
            return failed ? loc["Shortcuts.Detail.NoReason"] : null;
        }

        // Segments are trimmed and empty ones are dropped. They are later rejoined with single
        // spaces.
        var parts = detail.Split("; ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return failed ? loc["Shortcuts.Detail.NoReason"] : null;
        }
        // Only the first segment decides here. A Failed row whose first segment is not a known
        // code is shown whole as an error, even if later segments are codes.
        if (state == ShortcutItemState.Failed && !Codes.Contains(CodeOf(parts[0])))
        {
            // An exception's message, not a code - shown as it came.
            return loc.Get("Shortcuts.Detail.Error", detail.Trim());
        }

        // "NoFolder; BadSubFolder:../x; ReadBackMismatch: ...". Each segment is a
        // code, optionally with the one argument it carries after a colon.
        return string.Join(" ", parts.Select(part =>
        {
            var code = CodeOf(part);
            if (!Codes.Contains(code))
            {
                // An unknown code keeps its whole segment as it came, including any argument.
                return part;
            }

            // With no colon, the code's own text is used. Otherwise everything after the first
            // colon, trimmed, fills the localised text: "ReadBackMismatch: Created directory but
            // did not find: foo" passes "Created directory but did not find: foo".
            return part.Length == code.Length
                ? loc[$"Shortcuts.Detail.{code}"]
                : loc.Get("Shortcuts.Detail." + code, part[(code.Length + 1)..].Trim());
        }));
    }

    /// <summary>The code of a segment - everything before its single argument.</summary>
    private static string CodeOf(string part)
    {
        var colon = part.IndexOf(':');
        return colon < 0 ? part : part[..colon];
    }

    /// <summary>
    /// Where a shortcut lives, for a grid - the location's readable name, then
    /// its subfolder and scope. A path is the one location without a name: the
    /// path IS the location, so it is shown as itself.
    /// </summary>
    public static string Where(ILocalizationService loc, ShortcutLocation location, string? subFolder, string? fullPath, ShortcutScope scope)
    {
        // A FullPath location is shown as the full path as given, or empty when there is none. It is
        // never localised.
        var place = location == ShortcutLocation.FullPath
            ? fullPath ?? ""
            : loc[$"Shortcuts.Location.{location}"];
        if (!string.IsNullOrWhiteSpace(subFolder))
        {
            place += " \\ " + subFolder;
        }

        return place + " (" + loc[$"Shortcuts.Scope.{scope}"] + ")";
    }

    /// <summary>
    /// Every refusal code the agent can send. A code without an entry here is
    /// shown bare.
    /// </summary>
    public static readonly string[] DetailCodes =
    [
        "NotCreatedByObmelor",
        "ReadBackMismatch",
        "Timeout",
        "Observe",
        "IconPending",
        "IconApplied",
        "ReKeyed",
        "Updated",
        "Replaced",
        "RemovedUnowned",
        "RemovedOwned",
        "PendingDelete",
        "Missing",
        "LeftScope",
        "LeftScopeKept",
        "Gone",
        "LeaseExpired",
        "EnforcementOff",
        "NotAWindowsItem",
        "NotALinuxItem",
        "NotAMacItem",
        "NoFolder",
        "BadSubFolder",
        "PathEscapesFolder",
        "DockIsPerUser",
        "TrustPendingSignIn",
    ];

    /// <summary>
    /// Codes match ordinally, so case must be exact.
    /// </summary>
    private static readonly HashSet<string> Codes = new(DetailCodes, StringComparer.Ordinal);
}
