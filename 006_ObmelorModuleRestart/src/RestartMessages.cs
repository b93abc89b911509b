namespace Obmelor.Module.Restart;

/// <summary>Identifiers shared by every seam the module registers.</summary>
public static class RestartMessages
{
    /// <summary>
    /// Shared by every seam the module registers, so changing it separates this module from
    /// anything already keyed by it.
    /// </summary>
    public const string ModuleId = "restart";
}
