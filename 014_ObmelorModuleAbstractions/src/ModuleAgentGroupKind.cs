namespace Obmelor.Module.Abstractions;

/// <summary>
/// Kinds of agent group.
/// </summary>
public enum ModuleAgentGroupKind
{
    Collection,
    Tag
}
