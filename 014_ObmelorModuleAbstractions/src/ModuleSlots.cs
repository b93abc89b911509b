namespace Obmelor.Module.Abstractions;

/// <summary>
/// Names of the host's UI slots.
/// </summary>
public static class ModuleSlots
{
    /// <summary>Slot of a navigation group, e.g. <c>NavGroup("policies")</c>.</summary>
    public static string NavGroup(string group) => "Nav." + group;
}
