/*
 * Supplies the FileVault schema as one migration that creates a per-agent recovery-key table. Its
 * cascading foreign key removes an agent's row when that agent is deleted.
 */
using System.Collections.Generic;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// FileVault's schema contribution: the personal recovery-key escrow table.
/// </summary>
public sealed class FileVaultMigrations : IModuleMigrationSource
{
    public string ModuleId => FileVaultMessages.ModuleId;

    private const string RecoveryKeys =
        "CREATE TABLE IF NOT EXISTS Mod_filevault_RecoveryKeys (\r\n" +
        "    AgentId TEXT NOT NULL PRIMARY KEY,\r\n" +
        "    EncryptedRecoveryKey TEXT,\r\n" +
        "    EscrowedAt TEXT,\r\n" +
        "    LastError TEXT,\r\n" +
        "    LastErrorAt TEXT,\r\n" +
        "    CONSTRAINT FK_Mod_filevault_RecoveryKeys_Agents FOREIGN KEY (AgentId) REFERENCES Agents(Id) ON DELETE CASCADE\r\n" +
        ");";

    /// <summary>
    /// Both script arguments are the same IF NOT EXISTS statement, so running either against a
    /// database that already has the table does nothing.
    /// </summary>
    public IReadOnlyList<ModuleMigration> GetMigrations() =>
    [
        new ModuleMigration("MOD_filevault_001_RecoveryKeys", RecoveryKeys, RecoveryKeys),
    ];
}
