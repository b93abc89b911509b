/*
 * Declares the sysmon module's database schema as three ordered migrations, each giving a SQLite
 * and a Postgres text. The first creates the agent status, revision, expectation and key/value
 * state tables. The second adds a configurations table and two revision columns, then groups
 * existing revisions into configurations by following parent links. The third adds
 * per-configuration enforcement settings.
 */
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Sysmon;

/// <summary>SQLite/Postgres schema owned by Obmelor.Module.Sysmon.</summary>
public sealed class SysmonMigrations : IModuleMigrationSource
{
    /// <summary>
    /// Status and expectation rows are keyed by agent and are removed with their agent through ON
    /// DELETE CASCADE. Every CREATE uses IF NOT EXISTS, so the same text serves both dialects.
    /// </summary>
    private const string Init = """
        CREATE TABLE IF NOT EXISTS Mod_sysmon_AgentStatus (
            AgentId TEXT PRIMARY KEY,
            Unsupported INTEGER NOT NULL DEFAULT 0,
            Installed INTEGER NOT NULL DEFAULT 0,
            ServiceName TEXT,
            BinaryPath TEXT,
            BinaryVersion TEXT,
            SchemaVersion TEXT,
            ConfigLoaded INTEGER NOT NULL DEFAULT 0,
            ConfigHash TEXT,
            ConfigFile TEXT,
            ConfigSchemaVersion TEXT,
            Error TEXT,
            ReceivedAt TEXT NOT NULL,
            CONSTRAINT FK_Mod_sysmon_AgentStatus_Agents FOREIGN KEY (AgentId) REFERENCES Agents(Id) ON DELETE CASCADE
        );
        CREATE TABLE IF NOT EXISTS Mod_sysmon_Revisions (
            Id INTEGER PRIMARY KEY,
            Name TEXT NOT NULL,
            UploadedAt TEXT NOT NULL,
            UploadedBy TEXT NOT NULL,
            SizeBytes BIGINT NOT NULL,
            ExpectedHash TEXT NOT NULL,
            PackageId TEXT NOT NULL,
            Note TEXT,
            ParentId INTEGER,
            Source TEXT,
            SchemaVersion TEXT,
            Valid INTEGER,
            ErrorsJson TEXT
        );
        CREATE TABLE IF NOT EXISTS Mod_sysmon_AgentExpectations (
            AgentId TEXT PRIMARY KEY,
            RevisionId INTEGER NOT NULL,
            Hash TEXT NOT NULL,
            DeployedAt TEXT NOT NULL,
            DeployedBy TEXT NOT NULL,
            CONSTRAINT FK_Mod_sysmon_AgentExpectations_Agents FOREIGN KEY (AgentId) REFERENCES Agents(Id) ON DELETE CASCADE
        );
        CREATE TABLE IF NOT EXISTS Mod_sysmon_State (
            StateKey TEXT PRIMARY KEY,
            StateValue TEXT
        );
        """;

    private const string ConfigurationsTable = """
        CREATE TABLE IF NOT EXISTS Mod_sysmon_Configurations (
            Id INTEGER PRIMARY KEY,
            Name TEXT NOT NULL,
            Description TEXT,
            CreatedAt TEXT NOT NULL,
            CreatedBy TEXT NOT NULL,
            RenamedAt TEXT,
            RenamedBy TEXT
        );
        """;

    /// <summary>
    /// Roots are revisions with no parent or with a parent that no longer exists, and each
    /// descendant takes its root's Id as ConfigurationId. The c.Id &gt; l.Id guard follows only
    /// children with a higher Id, which stops parent cycles. A revision whose parent has a higher
    /// Id keeps a NULL ConfigurationId. Each root then gets a configuration row with the same Id,
    /// its name minus a case-insensitive ".xml" suffix, so "base.XML" becomes "base".
    /// ConfigurationSeq counts members with Id at or below the row's own Id, so revisions 5, 9 and
    /// 12 of one group get 1, 2 and 3.
    /// </summary>
    private const string GroupByLineage = """
        WITH RECURSIVE lineage (Id, RootId) AS (
            SELECT r.Id, r.Id FROM Mod_sysmon_Revisions r
            WHERE r.ParentId IS NULL OR NOT EXISTS (SELECT 1 FROM Mod_sysmon_Revisions p WHERE p.Id = r.ParentId)
            UNION ALL
            SELECT c.Id, l.RootId FROM Mod_sysmon_Revisions c JOIN lineage l ON c.ParentId = l.Id WHERE c.Id > l.Id
        )
        UPDATE Mod_sysmon_Revisions SET ConfigurationId = (SELECT l.RootId FROM lineage l WHERE l.Id = Mod_sysmon_Revisions.Id)
        WHERE ConfigurationId IS NULL;
        INSERT INTO Mod_sysmon_Configurations (Id, Name, CreatedAt, CreatedBy)
        SELECT r.Id,
               CASE WHEN LENGTH(r.Name) > 4 AND LOWER(r.Name) LIKE '%.xml' THEN SUBSTR(r.Name, 1, LENGTH(r.Name) - 4) ELSE r.Name END,
               r.UploadedAt, r.UploadedBy
        FROM Mod_sysmon_Revisions r WHERE r.ConfigurationId = r.Id
        ON CONFLICT (Id) DO NOTHING;
        UPDATE Mod_sysmon_Revisions SET ConfigurationSeq = (
            SELECT COUNT(*) FROM Mod_sysmon_Revisions o
            WHERE o.ConfigurationId = Mod_sysmon_Revisions.ConfigurationId AND o.Id <= Mod_sysmon_Revisions.Id)
        WHERE ConfigurationSeq IS NULL AND ConfigurationId IS NOT NULL;
        """;

    /// <summary>
    /// The two revision columns are added before the backfill runs, because the backfill writes to
    /// them. The SQLite variant uses a plain ADD COLUMN, and the Postgres variant adds IF NOT
    /// EXISTS.
    /// </summary>
    private const string ConfigurationsSqlite = ConfigurationsTable + "\r\nALTER TABLE Mod_sysmon_Revisions ADD COLUMN ConfigurationId INTEGER;"
        + "\r\nALTER TABLE Mod_sysmon_Revisions ADD COLUMN ConfigurationSeq INTEGER;\r\n" + GroupByLineage;

    private const string ConfigurationsPostgres = ConfigurationsTable + "\r\nALTER TABLE Mod_sysmon_Revisions ADD COLUMN IF NOT EXISTS ConfigurationId INTEGER;"
        + "\r\nALTER TABLE Mod_sysmon_Revisions ADD COLUMN IF NOT EXISTS ConfigurationSeq INTEGER;\r\n" + GroupByLineage;

    /// <summary>
    /// Holds one row per configuration. Unset values default to disabled, no auto-remediation,
    /// target 'all' and a 60-minute interval.
    /// </summary>
    private const string Enforcement = """
        CREATE TABLE IF NOT EXISTS Mod_sysmon_Enforcement (
            ConfigurationId INTEGER PRIMARY KEY,
            Enabled INTEGER NOT NULL DEFAULT 0,
            AutoRemediate INTEGER NOT NULL DEFAULT 0,
            Target TEXT NOT NULL DEFAULT 'all',
            IntervalMinutes INTEGER NOT NULL DEFAULT 60,
            DeployedRevisionId INTEGER,
            RevisionId INTEGER,
            BaselineId TEXT,
            RuleId TEXT,
            CollectionId TEXT,
            UpdatedAt TEXT,
            UpdatedBy TEXT
        );
        """;

    /// <summary>
    /// The backfill only fills NULL columns and skips existing configuration Ids, so running this
    /// text again leaves revisions that are already grouped unchanged.
    /// </summary>
    public const string GroupByLineageSql = GroupByLineage;

    public string ModuleId => "sysmon";

    /// <summary>
    /// The second and third arguments of each migration pair the SQLite and Postgres texts. Only
    /// 002 differs between the two dialects.
    /// </summary>
    public IReadOnlyList<ModuleMigration> GetMigrations()
        => [new("MOD_sysmon_001_Init", Init, Init), new("MOD_sysmon_002_Configurations", ConfigurationsSqlite, ConfigurationsPostgres),
            new("MOD_sysmon_003_Enforcement", Enforcement, Enforcement)];
}
