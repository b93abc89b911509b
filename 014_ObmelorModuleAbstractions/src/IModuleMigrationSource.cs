namespace Obmelor.Module.Abstractions;

/// <summary>
/// The schema migrations of a module; the host runs each id once.
/// </summary>
public interface IModuleMigrationSource
{
    string ModuleId { get; }

    IReadOnlyList<ModuleMigration> GetMigrations();
}
