/*
 * Starts the server with an extra migration source whose second script cannot run twice, then
 * checks on each engine that every migration is recorded once. The same host's module database
 * service is then exercised for parameters, IN lists, a rolled-back transaction and a cascading
 * foreign key. Each engine run builds and disposes its own factory, so it starts from an empty
 * database.
 */
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Abstractions;
using Obmelor.Server.Data;

namespace Obmelor.Tests.Server;

public class StartupTests
{
    /// <summary>A module whose second script is not idempotent, as ALTER TABLE ADD COLUMN is.</summary>
    private sealed class ProbeMigrations : IModuleMigrationSource
    {
        /// <summary>
        /// The table references Agents with ON DELETE CASCADE, which the last assertions rely on;
        /// both script arguments of each migration get the same text.
        /// </summary>
        private const string Create = "CREATE TABLE Mod_probe_Items (Id INTEGER NOT NULL PRIMARY KEY, AgentId TEXT NOT NULL REFERENCES Agents(Id) ON DELETE CASCADE);";
        /// <summary>
        /// Running this ALTER a second time would fail on the existing column, so a second RunAsync
        /// that succeeds shows the applied id was skipped.
        /// </summary>
        private const string Alter = "ALTER TABLE Mod_probe_Items ADD COLUMN Note TEXT NULL;";

        public string ModuleId => "probe";

        public IReadOnlyList<ModuleMigration> GetMigrations() =>
        [
            new("MOD_probe_001_Items", Create, Create),
            new("MOD_probe_002_Note", Alter, Alter)
        ];
    }

    private sealed class ProbeFactory(string engine) : ObmelorFactory(engine)
    {
        protected override void ConfigureServices(IServiceCollection services) =>
            services.AddSingleton<IModuleMigrationSource, ProbeMigrations>();
    }

    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task Start_AppliesHostTablesAndEachMigrationOnce_AndTheDbRunsListsTransactionsAndCascades(string engine)
    {
        // Resolving Services starts the host, which applies both probe migrations before the
        // explicit run below.
        await using var factory = new ProbeFactory(engine);
        var db = factory.Services.GetRequiredService<IModuleDb>();

        // A second run, as at the next start, skips the applied ids.
        await factory.Services.GetRequiredService<MigrationRunner>().RunAsync();
        // Ordering by Id gives a fixed sequence, and exactly two rows means neither id was
        // recorded twice.
        Assert.Equal(["MOD_probe_001_Items", "MOD_probe_002_Note"],
            await db.QueryAsync<string>("SELECT Id FROM MigrationHistory WHERE Id LIKE 'MOD_probe_%' ORDER BY Id", null));

        var a = Guid.NewGuid().ToString();
        var b = Guid.NewGuid().ToString();
        // Two statements in one call; FirstSeen and LastSeen hold filler, since only Id and
        // Hostname are read back.
        await db.ExecuteAsync(
            "INSERT INTO Agents (Id, Hostname, OperatingSystem, Tags, FirstSeen, LastSeen) VALUES (@A, 'a', 'Windows', '', 'x', 'x'); " +
            "INSERT INTO Agents (Id, Hostname, OperatingSystem, Tags, FirstSeen, LastSeen) VALUES (@B, 'b', 'Linux', '', 'x', 'x');",
            new { A = a, B = b });
        // Array parameters expand into IN lists; the NOT IN list holds a value no row has, so both
        // rows remain and the negated form is shown to expand too.
        Assert.Equal(["a", "b"], await db.QueryAsync<string>("SELECT Hostname FROM Agents WHERE Id IN @Ids AND Id NOT IN @None ORDER BY Hostname", new { Ids = new[] { a, b }, None = new[] { "x" } }));

        // The second command breaks the primary key, so the first is rolled back with it.
        await Assert.ThrowsAnyAsync<Exception>(() => db.ExecuteInTransactionAsync(
        [
            new("INSERT INTO Mod_probe_Items (Id, AgentId, Note) VALUES (1, @A, 'n')", new { A = a }),
            new("INSERT INTO Mod_probe_Items (Id, AgentId, Note) VALUES (1, @A, 'n')", new { A = a })
        ]));
        // Zero rows: the first insert, which alone would have succeeded, did not survive the
        // failed transaction.
        Assert.Equal(0L, (await db.QueryAsync<long>("SELECT COUNT(*) FROM Mod_probe_Items", null))[0]);

        // Foreign keys hold on both engines, and deleting the agent cascades.
        await Assert.ThrowsAnyAsync<Exception>(() => db.ExecuteAsync("INSERT INTO Mod_probe_Items (Id, AgentId) VALUES (2, 'no-such-agent')", null));
        // Row 3 points at agent a, so deleting that agent must take the row with it and bring the
        // count back to zero.
        await db.ExecuteAsync("INSERT INTO Mod_probe_Items (Id, AgentId) VALUES (3, @A)", new { A = a });
        await db.ExecuteAsync("DELETE FROM Agents WHERE Id = @A", new { A = a });
        Assert.Equal(0L, (await db.QueryAsync<long>("SELECT COUNT(*) FROM Mod_probe_Items", null))[0]);
    }
}
