/*
 * Defines the database schema for the restart module as an ordered list of named migrations, each
 * carrying one SQL script per provider. The initial script is written once with {Identity} and
 * {IdRef} tokens, and two static fields substitute SQLite or PostgreSQL column types into it.
 * Every later migration only adds columns and passes the same script for both providers.
 * GetMigrations builds a new array on each call, listing the steps in numbered order.
 */
using System;
using System.Collections.Generic;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Restart;

/// <summary>
/// Owns the Mod_restart_* schema: one settings row, the policy definitions, their maintenance
/// windows and assignments, the newest report per agent, and the append-only state log. Identity
/// and reference column types are tokenised per provider, and the Pending boolean is stored as 0/1.
/// </summary>
public sealed class RestartMigrations : IModuleMigrationSource
{
    /// <summary>
    /// Same value as RestartModule.ModuleId, which ties these migrations to that module.
    /// </summary>
    public string ModuleId
        => "restart";

    /// <summary>
    /// Steps 002 to 005 add columns to tables that 001 creates, so 001 must stay first in this
    /// list.
    /// </summary>
    public IReadOnlyList<ModuleMigration> GetMigrations() => new[]
    {
        new ModuleMigration("MOD_restart_001_Init", InitSqlite, InitPostgres),
        // 002: per agent, the last boot time and the preboot protector its machine reports
        new ModuleMigration("MOD_restart_002_AgentFacts", AgentFacts, AgentFacts),
        // 003: per agent, whether a hold is in place and who placed it
        new ModuleMigration("MOD_restart_003_PolicyAck", PolicyAck, PolicyAck),
        // 004: the per-policy unattended allow with its attribution, and per agent when the
        // server sent the unlock
        new ModuleMigration("MOD_restart_004_Unlock", Unlock, Unlock),
        // 005: server-driven time policies - an uptime cap and a schedule per policy, and per agent
        // the date the restart would fall due and when a scheduled date was missed
        new ModuleMigration("MOD_restart_005_UptimeSchedule", UptimeSchedule, UptimeSchedule),
    };

    /// <summary>
    /// The settings table holds at most one row. The CHECK pins Id to 1, and the INSERT seeds that
    /// row with ON CONFLICT DO NOTHING, so rerunning the script keeps any saved values. Deleting a
    /// policy cascades to its windows and assignments, and deleting an agent cascades to its state
    /// row and events. The unique index on Priority spans all assignments, so no two assignments
    /// may share a priority, even across policies. DayMask is limited to the seven low bits (1 to
    /// 127), StartMinute to a minute of the day, and a window lasts at most 1440 minutes.
    /// </summary>
    private const string Init = """
CREATE TABLE IF NOT EXISTS Mod_restart_Settings (
    Id INTEGER NOT NULL PRIMARY KEY,
    EnforcementEnabled INTEGER NOT NULL DEFAULT 0,
    LeaseDays INTEGER NOT NULL DEFAULT 14,
    CONSTRAINT CK_Mod_restart_Settings_Single CHECK (Id = 1),
    CONSTRAINT CK_Mod_restart_Settings_LeaseDays CHECK (LeaseDays BETWEEN 1 AND 365)
);
INSERT INTO Mod_restart_Settings (Id, EnforcementEnabled, LeaseDays) VALUES (1, 0, 14) ON CONFLICT (Id) DO NOTHING;
CREATE TABLE IF NOT EXISTS Mod_restart_Policies (
    {Identity},
    Name TEXT NOT NULL,
    Description TEXT,
    Enabled INTEGER NOT NULL DEFAULT 1,
    Revision INTEGER NOT NULL DEFAULT 1,
    DeadlineHours INTEGER,
    FinalNoticeMinutes INTEGER NOT NULL DEFAULT 15,
    CountdownMinutes TEXT NOT NULL DEFAULT '60,15,5',
    MaxSnoozes INTEGER NOT NULL,
    SnoozeMinutes INTEGER NOT NULL,
    SkipOnBattery INTEGER NOT NULL DEFAULT 1,
    ActiveUserBehaviour TEXT NOT NULL DEFAULT 'Countdown',
    NoUserRestartImmediately INTEGER NOT NULL,
    ServerMode TEXT NOT NULL DEFAULT 'NotifyOnly',
    RestartOnFileRenameOnly INTEGER NOT NULL DEFAULT 0,
    JitterMinutes INTEGER NOT NULL DEFAULT 30,
    RemoteSessionDeferMinutes INTEGER NOT NULL DEFAULT 60,
    AllowUnattendedPrebootRestart INTEGER NOT NULL DEFAULT 0,
    CreatedBy TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    ModifiedBy TEXT,
    ModifiedAt TEXT,
    CONSTRAINT CK_Mod_restart_Policies_ServerMode CHECK (ServerMode IN ('Enforce', 'NotifyOnly', 'Exclude')),
    CONSTRAINT CK_Mod_restart_Policies_ActiveUser CHECK (ActiveUserBehaviour IN ('Countdown', 'WaitForNoUser', 'Ignore'))
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_Mod_restart_Policies_Name ON Mod_restart_Policies (Name);
CREATE TABLE IF NOT EXISTS Mod_restart_Windows (
    {Identity},
    PolicyId {IdRef} NOT NULL,
    DayMask INTEGER NOT NULL,
    StartMinute INTEGER NOT NULL,
    DurationMinutes INTEGER NOT NULL,
    CONSTRAINT FK_Mod_restart_Windows_Policies FOREIGN KEY (PolicyId) REFERENCES Mod_restart_Policies(Id) ON DELETE CASCADE,
    CONSTRAINT CK_Mod_restart_Windows_DayMask CHECK (DayMask BETWEEN 1 AND 127),
    CONSTRAINT CK_Mod_restart_Windows_StartMinute CHECK (StartMinute BETWEEN 0 AND 1439),
    CONSTRAINT CK_Mod_restart_Windows_Duration CHECK (DurationMinutes BETWEEN 1 AND 1440)
);
CREATE INDEX IF NOT EXISTS IX_Mod_restart_Windows_PolicyId ON Mod_restart_Windows (PolicyId);
CREATE TABLE IF NOT EXISTS Mod_restart_Assignments (
    {Identity},
    PolicyId {IdRef} NOT NULL,
    TargetKind TEXT NOT NULL,
    TargetKey TEXT NOT NULL,
    Priority INTEGER NOT NULL,
    CONSTRAINT FK_Mod_restart_Assignments_Policies FOREIGN KEY (PolicyId) REFERENCES Mod_restart_Policies(Id) ON DELETE CASCADE,
    CONSTRAINT CK_Mod_restart_Assignments_Kind CHECK (TargetKind IN ('Agent', 'Collection', 'Tag'))
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_Mod_restart_Assignments_Priority ON Mod_restart_Assignments (Priority);
CREATE INDEX IF NOT EXISTS IX_Mod_restart_Assignments_PolicyId ON Mod_restart_Assignments (PolicyId);
CREATE TABLE IF NOT EXISTS Mod_restart_AgentState (
    AgentId TEXT NOT NULL PRIMARY KEY,
    State TEXT NOT NULL,
    Pending INTEGER NOT NULL DEFAULT 0,
    PendingSince TEXT,
    Reasons TEXT,
    RestartAt TEXT,
    SnoozesUsed INTEGER NOT NULL DEFAULT 0,
    PolicyId {IdRef},
    AppliedRevision INTEGER,
    LeaseUntil TEXT,
    ReportedAt TEXT NOT NULL,
    Detail TEXT,
    CONSTRAINT FK_Mod_restart_AgentState_Agents FOREIGN KEY (AgentId) REFERENCES Agents(Id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS Mod_restart_Events (
    {Identity},
    AgentId TEXT NOT NULL,
    OccurredAt TEXT NOT NULL,
    Event TEXT NOT NULL,
    Detail TEXT,
    CONSTRAINT FK_Mod_restart_Events_Agents FOREIGN KEY (AgentId) REFERENCES Agents(Id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS IX_Mod_restart_Events_AgentId ON Mod_restart_Events (AgentId, Id);
""";

    /// <summary>
    /// Because Init is a const, these fields can be built from it regardless of declaration order.
    /// For SQLite the identity becomes an AUTOINCREMENT integer key and references become INTEGER.
    /// </summary>
    private static readonly string InitSqlite = Init
        .Replace("{Identity}", "Id INTEGER PRIMARY KEY AUTOINCREMENT", StringComparison.Ordinal)
        .Replace("{IdRef}", "INTEGER", StringComparison.Ordinal);

    /// <summary>
    /// For PostgreSQL the identity becomes a BIGINT identity column, so references are BIGINT to
    /// match its type.
    /// </summary>
    private static readonly string InitPostgres = Init
        .Replace("{Identity}", "Id BIGINT GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY", StringComparison.Ordinal)
        .Replace("{IdRef}", "BIGINT", StringComparison.Ordinal);

    /// <summary>
    /// All four columns are nullable with no default, so rows that existed before this step read
    /// them as NULL.
    /// </summary>
    private const string UptimeSchedule = """
ALTER TABLE Mod_restart_Policies ADD COLUMN MaxUptimeDays INTEGER;
ALTER TABLE Mod_restart_Policies ADD COLUMN ScheduleCron TEXT;
ALTER TABLE Mod_restart_AgentState ADD COLUMN NextScheduledRestart TEXT;
ALTER TABLE Mod_restart_AgentState ADD COLUMN MissedScheduledAt TEXT;
""";

    /// <summary>
    /// The backfill credits each policy that already allows unattended preboot restart to its last
    /// modifier, falling back to its creator when ModifiedBy is NULL. The UPDATE has to follow the
    /// ADD COLUMN that creates its target.
    /// </summary>
    private const string Unlock = """
ALTER TABLE Mod_restart_Policies ADD COLUMN UnattendedEnabledBy TEXT;
UPDATE Mod_restart_Policies SET UnattendedEnabledBy = COALESCE(ModifiedBy, CreatedBy) WHERE AllowUnattendedPrebootRestart = 1;
ALTER TABLE Mod_restart_AgentState ADD COLUMN UnlockSentAt TEXT;
""";

    /// <summary>
    /// Held is a nullable integer rather than a NOT NULL 0/1 like Pending, so rows that existed
    /// before this step have no value.
    /// </summary>
    private const string PolicyAck = """
ALTER TABLE Mod_restart_AgentState ADD COLUMN Held INTEGER;
ALTER TABLE Mod_restart_AgentState ADD COLUMN HeldBy TEXT;
""";

    private const string AgentFacts = """
ALTER TABLE Mod_restart_AgentState ADD COLUMN LastBootTime TEXT;
ALTER TABLE Mod_restart_AgentState ADD COLUMN PrebootProtector TEXT;
""";
}
