/*
 * Persists policies, their items and the ordered assignments through IModuleDb with plain SQL,
 * mapping result rows to records through private row classes. Reads fetch items separately and
 * attach them to their policies in memory. Writes normalize input first (trimmed text, blanks as
 * null, enums as names). Every item write raises the owning policy's revision and modified stamp
 * through TouchAsync. Policy names are checked for case-insensitive clashes before insert and
 * update, and ReorderAsync rewrites every assignment priority as 1 to n in list order.
 */
using System.Globalization;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Shortcuts;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// The <see cref="IShortcutsPolicyStore"/> over <c>Mod_shortcuts_Policies</c>, <c>_Items</c> and
/// <c>_Assignments</c>. Times are stored as <c>yyyy/MM/dd HH:mm:ss</c> text, enums by name and
/// flags as 0/1.
/// </summary>
public sealed class ShortcutsPolicyStore : IShortcutsPolicyStore
{
    private const string SelectPolicy =
        "SELECT Id, Name, Description, Enabled, Revision, CreatedBy, CreatedAt, ModifiedBy, ModifiedAt FROM Mod_shortcuts_Policies";

    private const string SelectItem = """
        SELECT Id, PolicyId, Ordinal, Enabled, Os, Kind, Action, Scope, Location, Name, SubFolder, FullPath, Target, Arguments,
               WorkingDirectory, Comment, IconSha256, IconIndex, Hotkey, RunStyle, OnlyIfTargetExists, RemoveWhenNotApplied
        FROM Mod_shortcuts_Items
        """;

    /// <summary>
    /// The shared SET list for item updates. COALESCE keeps the stored ordinal when the request
    /// leaves Ordinal null. Id and PolicyId are not in the list, so an update cannot move an item
    /// to another policy.
    /// </summary>
    private const string ItemColumns = """
        Ordinal = COALESCE(@Ordinal, Ordinal), Enabled = @Enabled, Os = @Os, Kind = @Kind, Action = @Action, Scope = @Scope,
        Location = @Location, Name = @Name, SubFolder = @SubFolder, FullPath = @FullPath, Target = @Target, Arguments = @Arguments,
        WorkingDirectory = @WorkingDirectory, Comment = @Comment, IconSha256 = @IconSha256, IconIndex = @IconIndex, Hotkey = @Hotkey,
        RunStyle = @RunStyle, OnlyIfTargetExists = @OnlyIfTargetExists, RemoveWhenNotApplied = @RemoveWhenNotApplied
        """;

    /// <summary>
    /// Shared by GetAssignmentsAsync, which appends ORDER BY Priority.
    /// </summary>
    private const string SelectAssignment = "SELECT Id, PolicyId, TargetKind, TargetKey, Priority FROM Mod_shortcuts_Assignments";

    /// <summary>
    /// Stamp and Parse both use this format with the invariant culture, so a stamp reads back
    /// exactly, to the second, with fractions of a second dropped.
    /// </summary>
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    private readonly IModuleDb db;

    public ShortcutsPolicyStore(IModuleDb db) => this.db = db;

    public async Task<IReadOnlyList<ShortcutPolicyRecord>> GetPoliciesAsync(CancellationToken ct)
    {
        // Two queries in total, whatever the number of policies. Looking up a policy with no items
        // in the lookup gives an empty sequence, not an error.
        var rows = await db.QueryAsync<PolicyRow>(SelectPolicy + " ORDER BY Name", null, ct);
        var items = (await db.QueryAsync<ItemRow>(SelectItem + " ORDER BY Ordinal, Id", null, ct)).ToLookup(i => i.PolicyId);
        return rows.Select(r => r.ToRecord(items[r.Id])).ToList();
    }

    public async Task<ShortcutPolicyRecord?> GetPolicyAsync(long id, CancellationToken ct)
    {
        // The items are read only when the policy row exists, and a missing policy gives null.
        var row = (await db.QueryAsync<PolicyRow>(SelectPolicy + " WHERE Id = @Id", new { Id = id }, ct)).FirstOrDefault();
        if (row is null)
        {
            return null;
        }
        var items = await db.QueryAsync<ItemRow>(SelectItem + " WHERE PolicyId = @Id ORDER BY Ordinal, Id", new { Id = id }, ct);
        return row.ToRecord(items);
    }

    public async Task<ShortcutPolicyRecord> CreatePolicyAsync(ShortcutPolicyRequest request, string user, DateTime at, CancellationToken ct)
    {
        // Trimming comes before the name check, so " Office " clashes with an existing "office".
        request = Trimmed(request);
        await ThrowIfNameTakenAsync(request.Name, null, ct);
        // A new policy starts at revision 1. Single expects exactly the one id that RETURNING
        // yields.
        long id = (await db.QueryAsync<long>("""
            INSERT INTO Mod_shortcuts_Policies (Name, Description, Enabled, Revision, CreatedBy, CreatedAt)
            VALUES (@Name, @Description, @Enabled, 1, @By, @At) RETURNING Id
            """, new { request.Name, request.Description, Enabled = Flag(request.Enabled), By = user, At = Stamp(at) }, ct)).Single();
        // Re-reading returns the record with parsed stamps and its (empty) item list.
        return (await GetPolicyAsync(id, ct))!;
    }

    public async Task<ShortcutPolicyRecord?> UpdatePolicyAsync(
        long id, ShortcutPolicyRequest request, string user, DateTime at, CancellationToken ct)
    {
        request = Trimmed(request);
        // Passes its own id so that keeping the same name is not counted as a clash.
        await ThrowIfNameTakenAsync(request.Name, id, ct);
        // Every successful update raises the revision, even when no value changed.
        int changed = await db.ExecuteAsync("""
            UPDATE Mod_shortcuts_Policies SET Name = @Name, Description = @Description, Enabled = @Enabled, Revision = Revision + 1,
                ModifiedBy = @By, ModifiedAt = @At
            WHERE Id = @Id
            """, new { Id = id, request.Name, request.Description, Enabled = Flag(request.Enabled), By = user, At = Stamp(at) }, ct);
        // Zero changed rows means no such policy, and the result is null.
        return changed == 0 ? null : await GetPolicyAsync(id, ct);
    }

    /// <summary>
    /// True only when a policy row was deleted.
    /// </summary>
    public async Task<bool> DeletePolicyAsync(long id, CancellationToken ct) =>
        await db.ExecuteAsync("DELETE FROM Mod_shortcuts_Policies WHERE Id = @Id", new { Id = id }, ct) > 0;

    public async Task<ShortcutItemRecord?> CreateItemAsync(
        long policyId, ShortcutItemRequest request, string user, DateTime at, CancellationToken ct)
    {
        // A missing policy gives null before anything is written. Without an ordinal the item gets
        // the policy's highest ordinal plus one: with ordinals 1 and 3 it gets 4, and in an empty
        // policy it gets 1. The Id of 0 in ItemParams is not used by the INSERT.
        if (await GetPolicyAsync(policyId, ct) is null)
        {
            return null;
        }
        // Without an ordinal the item goes after the policy's last one.
        long id = (await db.QueryAsync<long>("""
            INSERT INTO Mod_shortcuts_Items (PolicyId, Ordinal, Enabled, Os, Kind, Action, Scope, Location, Name, SubFolder, FullPath,
                Target, Arguments, WorkingDirectory, Comment, IconSha256, IconIndex, Hotkey, RunStyle, OnlyIfTargetExists, RemoveWhenNotApplied)
            VALUES (@PolicyId, COALESCE(@Ordinal, (SELECT COALESCE(MAX(Ordinal), 0) + 1 FROM Mod_shortcuts_Items WHERE PolicyId = @PolicyId)),
                @Enabled, @Os, @Kind, @Action, @Scope, @Location, @Name, @SubFolder, @FullPath, @Target, @Arguments, @WorkingDirectory,
                @Comment, @IconSha256, @IconIndex, @Hotkey, @RunStyle, @OnlyIfTargetExists, @RemoveWhenNotApplied)
            RETURNING Id
            """, ItemParams(policyId, 0, request), ct)).Single();
        // Runs after the insert, so agents comparing revisions see the new item as a policy
        // change.
        await TouchAsync(policyId, user, at, ct);
        return await GetItemAsync(policyId, id, ct);
    }

    public async Task<ShortcutItemRecord?> UpdateItemAsync(
        long policyId, long itemId, ShortcutItemRequest request, string user, DateTime at, CancellationToken ct)
    {
        // Matching on both Id and PolicyId means an item id from another policy changes nothing
        // and yields null.
        int changed = await db.ExecuteAsync(
            $"UPDATE Mod_shortcuts_Items SET {ItemColumns} WHERE Id = @Id AND PolicyId = @PolicyId",
            ItemParams(policyId, itemId, request), ct);
        if (changed == 0)
        {
            return null;
        }
        await TouchAsync(policyId, user, at, ct);
        return await GetItemAsync(policyId, itemId, ct);
    }

    public async Task<bool> DeleteItemAsync(long policyId, long itemId, string user, DateTime at, CancellationToken ct)
    {
        // The policy is touched only when a row was actually deleted.
        if (await db.ExecuteAsync("DELETE FROM Mod_shortcuts_Items WHERE Id = @Id AND PolicyId = @PolicyId",
                new { Id = itemId, PolicyId = policyId }, ct) == 0)
        {
            return false;
        }
        await TouchAsync(policyId, user, at, ct);
        return true;
    }

    /// <summary>
    /// Priority order is the order in which assignments are weighed.
    /// </summary>
    public async Task<IReadOnlyList<ShortcutAssignment>> GetAssignmentsAsync(CancellationToken ct) =>
        (await db.QueryAsync<AssignmentRow>(SelectAssignment + " ORDER BY Priority", null, ct)).Select(ToAssignment).ToList();

    /// <summary>
    /// The target kind is stored by name. For example, with priorities 1, 2 and 5 the new row gets
    /// 6, and the first assignment ever gets 1.
    /// </summary>
    public async Task<ShortcutAssignment> CreateAssignmentAsync(ShortcutAssignmentRequest request, CancellationToken ct)
    {
        // The new assignment comes after the current last one until the administrator moves it.
        var row = (await db.QueryAsync<AssignmentRow>("""
            INSERT INTO Mod_shortcuts_Assignments (PolicyId, TargetKind, TargetKey, Priority)
            VALUES (@PolicyId, @TargetKind, @TargetKey, (SELECT COALESCE(MAX(Priority), 0) + 1 FROM Mod_shortcuts_Assignments))
            RETURNING Id, PolicyId, TargetKind, TargetKey, Priority
            """, new { request.PolicyId, TargetKind = request.TargetKind.ToString(), request.TargetKey }, ct)).Single();
        return ToAssignment(row);
    }

    public async Task<bool> DeleteAssignmentAsync(long id, CancellationToken ct) =>
        await db.ExecuteAsync("DELETE FROM Mod_shortcuts_Assignments WHERE Id = @Id", new { Id = id }, ct) > 0;

    public async Task<bool> ReorderAsync(IReadOnlyList<long> ids, CancellationToken ct)
    {
        // The list must name every current assignment exactly once.
        var current = await db.QueryAsync<long>("SELECT Id FROM Mod_shortcuts_Assignments", null, ct);
        // Refuses a list with a different count, a duplicate or a foreign id. For example, with
        // current rows {1, 2, 3}, the list [3, 1, 1] fails the distinct check and [3, 1, 4] fails
        // the set check.
        if (ids.Count != current.Count || ids.Distinct().Count() != ids.Count || !current.ToHashSet().SetEquals(ids))
        {
            return false;
        }
        // With no assignments at all, an empty list is accepted without writing anything.
        if (ids.Count == 0)
        {
            return true;
        }
        // Every row is parked at a negative priority first, so no write clashes with the unique
        // priority index on the way; the list position is the new priority.
        List<ModuleDbCommand> commands =
        [
            new("UPDATE Mod_shortcuts_Assignments SET Priority = -Priority", null),
        ];
        // Position i gets priority i + 1. For example, [3, 1, 2] gives row 3 priority 1, row 1
        // priority 2 and row 2 priority 3.
        commands.AddRange(ids.Select((id, i) => new ModuleDbCommand(
            "UPDATE Mod_shortcuts_Assignments SET Priority = @Priority WHERE Id = @Id", new { Id = id, Priority = i + 1 })));
        // The negation and every per-row update are handed over as one list to the transactional
        // execute.
        await db.ExecuteInTransactionAsync(commands, ct);
        return true;
    }

    /// <summary>
    /// Filtering on both ids returns null for an item that belongs to another policy.
    /// </summary>
    private async Task<ShortcutItemRecord?> GetItemAsync(long policyId, long itemId, CancellationToken ct) =>
        (await db.QueryAsync<ItemRow>(SelectItem + " WHERE Id = @Id AND PolicyId = @PolicyId", new { Id = itemId, PolicyId = policyId }, ct))
        .FirstOrDefault()?.ToRecord();

    /// <summary>An item write is a change of its policy: the revision the agents compare goes up.</summary>
    private Task TouchAsync(long policyId, string user, DateTime at, CancellationToken ct) =>
        db.ExecuteAsync("UPDATE Mod_shortcuts_Policies SET Revision = Revision + 1, ModifiedBy = @By, ModifiedAt = @At WHERE Id = @Id",
            new { Id = policyId, By = user, At = Stamp(at) }, ct);

    /// <summary>Refuses a name another policy has, ignoring case.</summary>
    private async Task ThrowIfNameTakenAsync(string name, long? exceptId, CancellationToken ct)
    {
        // Compares in lower case on the database side, so "Office" and "OFFICE" count as the same
        // name.
        var others = await db.QueryAsync<long>(
            "SELECT Id FROM Mod_shortcuts_Policies WHERE LOWER(Name) = LOWER(@Name)", new { Name = name }, ct);
        // On create exceptId is null, so any match throws. On update only the policy's own row is
        // ignored.
        if (others.Any(id => id != exceptId))
        {
            throw new ShortcutsDuplicatePolicyNameException(name);
        }
    }

    /// <summary>
    /// A null name becomes "", and a blank description becomes null, so the two cases are stored
    /// the same way.
    /// </summary>
    private static ShortcutPolicyRequest Trimmed(ShortcutPolicyRequest r) => r with
    {
        Name = r.Name?.Trim() ?? "",
        Description = string.IsNullOrWhiteSpace(r.Description) ? null : r.Description.Trim(),
    };

    /// <summary>
    /// One parameter object serves both the insert and the update. Enums go in by name, flags as
    /// 0/1, and RunStyle by name or null.
    /// </summary>
    private static object ItemParams(long policyId, long itemId, ShortcutItemRequest r) => new
    {
        Id = itemId,
        PolicyId = policyId,
        r.Ordinal,
        Enabled = Flag(r.Enabled),
        Os = r.Os.ToString(),
        Kind = r.Kind.ToString(),
        Action = r.Action.ToString(),
        Scope = r.Scope.ToString(),
        Location = r.Location.ToString(),
        r.Name,
        SubFolder = string.IsNullOrEmpty(r.SubFolder) ? null : r.SubFolder,
        FullPath = Blank(r.FullPath),
        Target = Blank(r.Target),
        Arguments = Blank(r.Arguments),
        WorkingDirectory = Blank(r.WorkingDirectory),
        Comment = Blank(r.Comment),
        r.IconSha256,
        r.IconIndex,
        r.Hotkey,
        RunStyle = r.RunStyle?.ToString(),
        OnlyIfTargetExists = Flag(r.OnlyIfTargetExists),
        RemoveWhenNotApplied = Flag(r.RemoveWhenNotApplied),
    };

    /// <summary>
    /// Turns null, empty or whitespace-only text into null and trims the rest. For example, "  x "
    /// is stored as "x".
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private static int Flag(bool value) => value ? 1 : 0;

    private static string Stamp(DateTime at) => at.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// ParseExact throws FormatException for text not in DateFormat. The result has an unspecified
    /// DateTimeKind.
    /// </summary>
    private static DateTime Parse(string stamp) => DateTime.ParseExact(stamp, DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Enum.Parse throws for a stored kind name the enum does not define. The priority is narrowed
    /// to int.
    /// </summary>
    private static ShortcutAssignment ToAssignment(AssignmentRow r) =>
        new(r.Id, r.PolicyId, Enum.Parse<ShortcutTargetKind>(r.TargetKind), r.TargetKey, (int)r.Priority);

    private sealed class PolicyRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public long Enabled { get; set; }
        public long Revision { get; set; }
        public string CreatedBy { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string? ModifiedBy { get; set; }
        public string? ModifiedAt { get; set; }

        /// <summary>
        /// Integer columns are read as long: flags become bool through != 0, and the revision is
        /// narrowed to int. A policy never modified keeps a null ModifiedAt.
        /// </summary>
        public ShortcutPolicyRecord ToRecord(IEnumerable<ItemRow> items) => new()
        {
            Id = Id, Name = Name, Description = Description, Enabled = Enabled != 0, Revision = (int)Revision,
            CreatedBy = CreatedBy, CreatedAt = Parse(CreatedAt), ModifiedBy = ModifiedBy,
            ModifiedAt = ModifiedAt is { } m ? Parse(m) : null,
            Items = items.Select(i => i.ToRecord()).ToList(),
        };
    }

    private sealed class ItemRow
    {
        public long Id { get; set; }
        public long PolicyId { get; set; }
        public long Ordinal { get; set; }
        public long Enabled { get; set; }
        public string Os { get; set; } = "";
        public string Kind { get; set; } = "";
        public string Action { get; set; } = "";
        public string Scope { get; set; } = "";
        public string Location { get; set; } = "";
        public string Name { get; set; } = "";
        public string? SubFolder { get; set; }
        public string? FullPath { get; set; }
        public string? Target { get; set; }
        public string? Arguments { get; set; }
        public string? WorkingDirectory { get; set; }
        public string? Comment { get; set; }
        public string? IconSha256 { get; set; }
        public long? IconIndex { get; set; }
        public string? Hotkey { get; set; }
        public string? RunStyle { get; set; }
        public long OnlyIfTargetExists { get; set; }
        public long RemoveWhenNotApplied { get; set; }

        /// <summary>
        /// The null SubFolder and Target that ItemParams stores for blanks come back as "", and a
        /// null RunStyle stays null. Any stored enum name that does not parse throws.
        /// </summary>
        public ShortcutItemRecord ToRecord() => new()
        {
            Id = Id, PolicyId = PolicyId, Ordinal = (int)Ordinal, Enabled = Enabled != 0,
            Os = Enum.Parse<ShortcutOs>(Os), Kind = Enum.Parse<ShortcutKind>(Kind), Action = Enum.Parse<ShortcutAction>(Action),
            Scope = Enum.Parse<ShortcutScope>(Scope), Location = Enum.Parse<ShortcutLocation>(Location),
            Name = Name, SubFolder = SubFolder ?? "", FullPath = FullPath, Target = Target ?? "", Arguments = Arguments,
            WorkingDirectory = WorkingDirectory, Comment = Comment, IconSha256 = IconSha256,
            IconIndex = IconIndex is { } index ? (int)index : null, Hotkey = Hotkey,
            RunStyle = RunStyle is { } style ? Enum.Parse<ShortcutRunStyle>(style) : null,
            OnlyIfTargetExists = OnlyIfTargetExists != 0, RemoveWhenNotApplied = RemoveWhenNotApplied != 0,
        };
    }

    /// <summary>
    /// Holds the raw columns, with TargetKind as its stored name and Priority as long, until
    /// ToAssignment converts them.
    /// </summary>
    private sealed class AssignmentRow
    {
        public long Id { get; set; }
        public long PolicyId { get; set; }
        public string TargetKind { get; set; } = "";
        public string TargetKey { get; set; } = "";
        public long Priority { get; set; }
    }
}
