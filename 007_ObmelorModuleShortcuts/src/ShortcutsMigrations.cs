using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// <c>MOD_shortcuts_001_Init</c> — provisions all Shortcuts objects from one
/// engine-neutral template. Identifiers follow the block convention
/// (<c>Mod_shortcuts_&lt;x&gt;</c>); column names stay unprefixed.
///
/// Provisioned objects:
/// <list type="bullet">
///   <item><c>Mod_shortcuts_Settings</c> — the single settings row: the
///         <c>EnforcementEnabled</c> kill switch and <c>LeaseDays</c> (1–365).</item>
///   <item><c>Mod_shortcuts_Policies</c> — the managed unit, unique by <c>Name</c>,
///         carrying a <c>Revision</c>.</item>
///   <item><c>Mod_shortcuts_Items</c> — the shortcuts of a policy. <c>Os</c>/<c>Kind</c>/
///         <c>Action</c>/<c>Scope</c>/<c>Location</c> are engine-neutral enum names
///         (CHECK-constrained):
///         <list type="bullet">
///           <item><c>Os</c> — Windows | Linux | MacOs.</item>
///           <item><c>Kind</c> — Lnk | Url | Desktop | DesktopLink | Dock |
///                 Alias | Webloc.</item>
///           <item><c>Action</c> — Create | Replace | Update | Delete.</item>
///           <item><c>Scope</c> — <c>AllUsers</c>, <c>EveryProfile</c>,
///                 <c>AtSignIn</c>.</item>
///           <item><c>Location</c> — Desktop | StartMenu | StartMenuPrograms |
///                 Startup | Favorites | ApplicationsMenu | Dock |
///                 FullPath.</item>
///         </list>
///         <c>Enabled</c> switches one item off without deleting the
///         row; <c>Ordinal</c> orders the items of a policy.</item>
///   <item><c>Mod_shortcuts_Icons</c> — content-addressed icon cache:
///         SHA-256 PK, so identical icons are stored once.</item>
///   <item><c>Mod_shortcuts_Assignments</c> — policy targets
///         (Agent | Collection | Tag). <c>Priority</c> is globally
///         unique.</item>
///   <item><c>Mod_shortcuts_AgentState</c> — per-agent applied state: the
///         applied policy + revision + <c>LeaseUntil</c>.</item>
///   <item><c>Mod_shortcuts_ItemState</c> — per-item, per-profile observed
///         state.</item>
/// </list>
/// Deleting a policy cascades to its items and assignments; deleting an agent
/// cascades to its state rows. <c>Mod_shortcuts_Icons.Content</c> is the
/// one cross-engine difference in column types (postgres <c>BYTEA</c> vs sqlite
/// <c>BLOB</c>).
/// </summary>
public sealed class ShortcutsMigrations : IModuleMigrationSource
{
    /// Engine-neutral template; <c>{Identity}</c>, <c>{IdRef}</c> and <c>{Blob}</c> are filled per engine.
    private const string Init = """
CREATE TABLE IF NOT EXISTS Mod_shortcuts_Settings (
    Id INTEGER NOT NULL PRIMARY KEY,
    EnforcementEnabled INTEGER NOT NULL DEFAULT 0,
    LeaseDays INTEGER NOT NULL DEFAULT 14,
    CONSTRAINT CK_Mod_shortcuts_Settings_Single CHECK (Id = 1),
    CONSTRAINT CK_Mod_shortcuts_Settings_LeaseDays CHECK (LeaseDays BETWEEN 1 AND 365)
);
INSERT INTO Mod_shortcuts_Settings (Id, EnforcementEnabled, LeaseDays) VALUES (1, 0, 14) ON CONFLICT (Id) DO NOTHING;
CREATE TABLE IF NOT EXISTS Mod_shortcuts_Policies (
    {Identity},
    Name TEXT NOT NULL,
    Description TEXT,
    Enabled INTEGER NOT NULL DEFAULT 1,
    Revision INTEGER NOT NULL DEFAULT 1,
    CreatedBy TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    ModifiedBy TEXT,
    ModifiedAt TEXT
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_Mod_shortcuts_Policies_Name ON Mod_shortcuts_Policies (Name);
CREATE TABLE IF NOT EXISTS Mod_shortcuts_Items (
    {Identity},
    PolicyId {IdRef} NOT NULL,
    Ordinal INTEGER NOT NULL DEFAULT 0,
    Enabled INTEGER NOT NULL DEFAULT 1,
    Os TEXT NOT NULL,
    Kind TEXT NOT NULL,
    Action TEXT NOT NULL,
    Scope TEXT NOT NULL,
    Location TEXT NOT NULL,
    Name TEXT NOT NULL,
    SubFolder TEXT,
    FullPath TEXT,
    Target TEXT,
    Arguments TEXT,
    WorkingDirectory TEXT,
    Comment TEXT,
    IconSha256 TEXT,
    IconIndex INTEGER,
    Hotkey TEXT,
    RunStyle TEXT,
    OnlyIfTargetExists INTEGER NOT NULL DEFAULT 0,
    RemoveWhenNotApplied INTEGER NOT NULL DEFAULT 1,
    CONSTRAINT FK_Mod_shortcuts_Items_Policies FOREIGN KEY (PolicyId) REFERENCES Mod_shortcuts_Policies(Id) ON DELETE CASCADE,
    CONSTRAINT CK_Mod_shortcuts_Items_Os CHECK (Os IN ('Windows', 'Linux', 'MacOs')),
    CONSTRAINT CK_Mod_shortcuts_Items_Kind CHECK (Kind IN ('Lnk', 'Url', 'Desktop', 'DesktopLink', 'Dock', 'Alias', 'Webloc')),
    CONSTRAINT CK_Mod_shortcuts_Items_Action CHECK (Action IN ('Create', 'Replace', 'Update', 'Delete')),
    CONSTRAINT CK_Mod_shortcuts_Items_Scope CHECK (Scope IN ('AllUsers', 'EveryProfile', 'AtSignIn')),
    CONSTRAINT CK_Mod_shortcuts_Items_Location CHECK (Location IN ('Desktop', 'StartMenu', 'StartMenuPrograms', 'Startup', 'Favorites', 'ApplicationsMenu', 'Dock', 'FullPath')),
    CONSTRAINT CK_Mod_shortcuts_Items_RunStyle CHECK (RunStyle IS NULL OR RunStyle IN ('Normal', 'Minimized', 'Maximized'))
);
CREATE INDEX IF NOT EXISTS IX_Mod_shortcuts_Items_PolicyId ON Mod_shortcuts_Items (PolicyId, Ordinal);
CREATE TABLE IF NOT EXISTS Mod_shortcuts_Icons (
    Sha256 TEXT NOT NULL PRIMARY KEY,
    Format TEXT NOT NULL,
    SizeBytes INTEGER NOT NULL,
    Content {Blob} NOT NULL,
    UploadedBy TEXT NOT NULL,
    UploadedAt TEXT NOT NULL,
    CONSTRAINT CK_Mod_shortcuts_Icons_Format CHECK (Format IN ('Ico', 'Png', 'Svg', 'Icns'))
);
CREATE TABLE IF NOT EXISTS Mod_shortcuts_Assignments (
    {Identity},
    PolicyId {IdRef} NOT NULL,
    TargetKind TEXT NOT NULL,
    TargetKey TEXT NOT NULL,
    Priority INTEGER NOT NULL,
    CONSTRAINT FK_Mod_shortcuts_Assignments_Policies FOREIGN KEY (PolicyId) REFERENCES Mod_shortcuts_Policies(Id) ON DELETE CASCADE,
    CONSTRAINT CK_Mod_shortcuts_Assignments_Kind CHECK (TargetKind IN ('Agent', 'Collection', 'Tag'))
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_Mod_shortcuts_Assignments_Priority ON Mod_shortcuts_Assignments (Priority);
CREATE INDEX IF NOT EXISTS IX_Mod_shortcuts_Assignments_PolicyId ON Mod_shortcuts_Assignments (PolicyId);
CREATE TABLE IF NOT EXISTS Mod_shortcuts_AgentState (
    AgentId TEXT NOT NULL PRIMARY KEY,
    PolicyId {IdRef},
    AppliedRevision INTEGER,
    LeaseUntil TEXT,
    ReportedAt TEXT NOT NULL,
    Detail TEXT,
    CONSTRAINT FK_Mod_shortcuts_AgentState_Agents FOREIGN KEY (AgentId) REFERENCES Agents(Id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS Mod_shortcuts_ItemState (
    AgentId TEXT NOT NULL,
    ItemKey TEXT NOT NULL,
    Profile TEXT NOT NULL,
    State TEXT NOT NULL,
    Path TEXT,
    Detail TEXT,
    ReportedAt TEXT NOT NULL,
    CONSTRAINT PK_Mod_shortcuts_ItemState PRIMARY KEY (AgentId, ItemKey, Profile),
    CONSTRAINT FK_Mod_shortcuts_ItemState_Agents FOREIGN KEY (AgentId) REFERENCES Agents(Id) ON DELETE CASCADE
);
""";

    /// sqlite body
    private static readonly string InitSqlite = Init
        .Replace("{Identity}", "Id INTEGER PRIMARY KEY AUTOINCREMENT")
        .Replace("{IdRef}", "INTEGER")
        .Replace("{Blob}", "BLOB");

    /// postgres body
    private static readonly string InitPostgres = Init
        .Replace("{Identity}", "Id BIGINT GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY")
        .Replace("{IdRef}", "BIGINT")
        .Replace("{Blob}", "BYTEA");

    /// <summary>
    /// Identifier of this module. Every migration name and table prefix here embeds "shortcuts", so
    /// changing this value leaves the names out of step with the module.
    /// </summary>
    public string ModuleId => "shortcuts";

    public IReadOnlyList<ModuleMigration> GetMigrations() =>
    [
        new ModuleMigration("MOD_shortcuts_001_Init", InitSqlite, InitPostgres)
    ];
}
