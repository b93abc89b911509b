namespace Obmelor.Module.Abstractions;

/// <summary>
/// A collection or tag that policies can target.
/// </summary>
public sealed record ModuleAgentGroup(ModuleAgentGroupKind Kind, string Key, string Name);
