namespace Obmelor.Module.Abstractions;

/// <summary>
/// A secret credential in the host's credential store; the value is not part of it.
/// </summary>
public sealed record ModuleSecretCredential(Guid Id, string Name);
