using System.Reflection;
using Obmelor.Module.Abstractions;

namespace Obmelor.Server.Modules;

/// <summary>
/// The modules Program created, and their assemblies (MVC application parts, router assemblies).
/// </summary>
public sealed class ModuleCatalog
{
    public ModuleCatalog(IReadOnlyList<IObmelorModule> modules)
    {
        Modules = modules;
        Assemblies = modules.Select(m => m.GetType().Assembly).Distinct().ToList();
    }

    public IReadOnlyList<IObmelorModule> Modules { get; }

    public IReadOnlyList<Assembly> Assemblies { get; }
}
