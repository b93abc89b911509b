using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bios;

/// <summary>
/// The module's own tables (UC-861), applied through the core runner so the bundled SQL stays
/// out of the core migration list. <c>BiosAgentState</c>: one row per agent, the result of its
/// last BIOS report (Supported: vendor/model/BIOS version + how many settings + which passwords
/// are set; NotSupported: no vendor provider or not Windows; Error: the provider was available
/// but failed; no row: NeverReported); cascade-deleted with the agent.
/// <c>BiosAgentSettings</c>: one row per setting attribute of an agent's BIOS; replaced wholesale
/// each report (the vendor's attribute set is the truth, nothing to diff incrementally);
/// cascade-deleted with the agent.
/// <c>BiosSettingCatalog</c>: the vendor-model layer UC-862 promoted out of the per-agent rows -
/// the learned attribute vocabulary per (vendor, model), descriptors only (no values), with
/// first-/last-seen tracking and the last BIOS version that reported the shape. No FK to
/// <c>Devices(Model)</c>: entries must outlive devices (a model with no current device still has
/// a known attribute set) and hardware rows can arrive after this module's tables.
/// </summary>
public sealed class BiosMigrations : IModuleMigrationSource
{
    /// <summary>
    /// Must match BiosModule.ModuleId; the runner keys this module's applied migrations by it.
    /// </summary>
    public string ModuleId => "bios";

    /// <summary>
    /// AgentSettings holds values only, while their descriptors live in SettingCatalog keyed by
    /// (Vendor, Model, SettingName). Joining the two needs the agent's Vendor and Model from
    /// AgentState, which is why that table is indexed on (Vendor, Model).
    /// </summary>
    private const string Init = """
        CREATE TABLE IF NOT EXISTS Mod_bios_AgentState (
            AgentId TEXT NOT NULL PRIMARY KEY,
            Status TEXT NOT NULL,
            Vendor TEXT,
            Manufacturer TEXT,
            Model TEXT,
            BiosVersion TEXT,
            Reason TEXT,
            PasswordsJson TEXT,
            SettingCount INTEGER NOT NULL DEFAULT 0,
            CollectedAt TEXT NOT NULL,
            CONSTRAINT FK_Mod_bios_AgentState_Agents FOREIGN KEY (AgentId) REFERENCES Agents(Id) ON DELETE CASCADE,
            CONSTRAINT CK_Mod_bios_AgentState_Status CHECK (Status IN ('Supported', 'NotSupported', 'Error'))
        );
        CREATE INDEX IF NOT EXISTS IX_Mod_bios_AgentState_Model ON Mod_bios_AgentState (Vendor, Model);
        CREATE TABLE IF NOT EXISTS Mod_bios_AgentSettings (
            AgentId TEXT NOT NULL,
            SettingName TEXT NOT NULL,
            Value TEXT,
            IsRedacted INTEGER NOT NULL DEFAULT 0,
            CollectedAt TEXT NOT NULL,
            CONSTRAINT PK_Mod_bios_AgentSettings PRIMARY KEY (AgentId, SettingName),
            CONSTRAINT FK_Mod_bios_AgentSettings_Agents FOREIGN KEY (AgentId) REFERENCES Agents(Id) ON DELETE CASCADE
        );
        CREATE TABLE IF NOT EXISTS Mod_bios_SettingCatalog (
            Vendor TEXT NOT NULL,
            Model TEXT NOT NULL,
            SettingName TEXT NOT NULL,
            DataType TEXT NOT NULL,
            PossibleValuesJson TEXT,
            IsReadOnly INTEGER NOT NULL DEFAULT 0,
            RequiresPhysicalPresence INTEGER NOT NULL DEFAULT 0,
            Path TEXT,
            MinLength INTEGER,
            MaxLength INTEGER,
            LowerBound BIGINT,
            UpperBound BIGINT,
            LastBiosVersion TEXT,
            FirstSeen TEXT NOT NULL,
            LastSeen TEXT NOT NULL,
            CONSTRAINT PK_Mod_bios_SettingCatalog PRIMARY KEY (Vendor, Model, SettingName)
        );
        """;

    // BIOS-003: baselines - named per-vendor desired-setting sets applied to matching models - and
    // the setting index the values branch of compliance is scoped by.
    private const string Baselines = """
        CREATE TABLE IF NOT EXISTS Mod_bios_Baselines (
            Id TEXT NOT NULL PRIMARY KEY,
            Name TEXT NOT NULL,
            Description TEXT,
            Vendor TEXT NOT NULL,
            ModelMatch TEXT NOT NULL,
            Enabled INTEGER NOT NULL DEFAULT 1,
            CreatedAt TEXT NOT NULL,
            CreatedBy TEXT NOT NULL,
            UpdatedAt TEXT NOT NULL,
            UpdatedBy TEXT NOT NULL
        );
        CREATE UNIQUE INDEX IF NOT EXISTS UX_Mod_bios_Baselines_Name ON Mod_bios_Baselines (LOWER(Name));
        CREATE TABLE IF NOT EXISTS Mod_bios_BaselineSettings (
            BaselineId TEXT NOT NULL,
            SettingName TEXT NOT NULL,
            DesiredValue TEXT NOT NULL,
            CONSTRAINT PK_Mod_bios_BaselineSettings PRIMARY KEY (BaselineId, SettingName),
            CONSTRAINT FK_Mod_bios_BaselineSettings_Baselines FOREIGN KEY (BaselineId) REFERENCES Mod_bios_Baselines(Id) ON DELETE CASCADE
        );
        CREATE INDEX IF NOT EXISTS IX_Mod_bios_AgentSettings_Setting ON Mod_bios_AgentSettings (SettingName);
        """;

    // BIOS-006: the latest write outcome per (agent, setting) - exactly the desired value the
    // agent was last asked to apply, and what the agent confirmed - so the setting is PendingReboot
    // until a reread agrees (or the agent says the write itself failed). One row per pair: a
    // later apply overwrites it.
    private const string Remediations = """
        CREATE TABLE IF NOT EXISTS Mod_bios_Remediations (
            AgentId TEXT NOT NULL,
            SettingName TEXT NOT NULL,
            DesiredValue TEXT NOT NULL,
            Outcome TEXT NOT NULL,
            ReturnCode TEXT,
            Message TEXT,
            BaselineName TEXT,
            RequestedBy TEXT NOT NULL,
            RequestedAt TEXT NOT NULL,
            ReportedAt TEXT,
            CONSTRAINT PK_Mod_bios_Remediations PRIMARY KEY (AgentId, SettingName),
            CONSTRAINT FK_Mod_bios_Remediations_Agents FOREIGN KEY (AgentId) REFERENCES Agents(Id) ON DELETE CASCADE
        );
        """;

    // The vendor's own friendly display name and factory default per setting, where it exposes
    // one (Dell's ValueName / DefaultValue on every setting; HP and Lenovo send neither, so their
    // rows leave both NULL and every consumer treats NULL as "unknown"). Plain ALTERs: existing
    // rows stay NULL until a later fleet report re-sends the descriptor.
    private const string DisplayNames = """
        ALTER TABLE Mod_bios_SettingCatalog ADD COLUMN DisplayName TEXT;
        ALTER TABLE Mod_bios_SettingCatalog ADD COLUMN DefaultValue TEXT;
        """;

    // BIOS-005: the server-side password escrow. One row per agent - the credential currently
    // held for the BIOS setup password, and a rotation in flight in the columns prefixed Pending*
    // (CorrelationId ties the agent's result back to here). The escrow lives exactly as long as
    // the agent; deleting an agent drops its escrow too.
    private const string PasswordEscrow = """
        CREATE TABLE IF NOT EXISTS Mod_bios_PasswordEscrow (
            AgentId TEXT NOT NULL PRIMARY KEY,
            CredentialId TEXT,
            CredentialName TEXT,
            ConfirmedAt TEXT,
            State TEXT NOT NULL,
            PendingMode TEXT,
            PendingCredentialId TEXT,
            PendingCredentialName TEXT,
            CorrelationId TEXT,
            Outcome TEXT,
            ReturnCode TEXT,
            Message TEXT,
            RequestedBy TEXT NOT NULL,
            RequestedAt TEXT NOT NULL,
            ReportedAt TEXT,
            CONSTRAINT FK_Mod_bios_PasswordEscrow_Agents FOREIGN KEY (AgentId) REFERENCES Agents(Id) ON DELETE CASCADE,
            CONSTRAINT CK_Mod_bios_PasswordEscrow_State CHECK (State IN ('Pending', 'Confirmed', 'Failed', 'Unverified'))
        );
        """;

    /// <summary>
    /// Each migration passes its script twice, as two arguments of the same text. Every statement
    /// uses IF NOT EXISTS, so rerunning the table and index scripts is harmless. DisplayNames is
    /// the exception: ADD COLUMN has no IF NOT EXISTS, so running it a second time on an existing
    /// table would fail on the duplicate column. Ids sort in apply order; appending a new one keeps
    /// earlier ids unchanged.
    /// </summary>
    public IReadOnlyList<ModuleMigration> GetMigrations() =>
    [
        new("MOD_bios_001_Init", Init, Init),
        new("MOD_bios_002_Baselines", Baselines, Baselines),
        new("MOD_bios_003_Remediations", Remediations, Remediations),
        new("MOD_bios_004_DisplayNames", DisplayNames, DisplayNames),
        new("MOD_bios_005_PasswordEscrow", PasswordEscrow, PasswordEscrow)
    ];
}
