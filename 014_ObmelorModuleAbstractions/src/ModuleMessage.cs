namespace Obmelor.Module.Abstractions;

/// <summary>
/// A message between the server and an agent, addressed to one module.
/// </summary>
/// <param name="ModuleId">Module the message belongs to.</param>
/// <param name="Type">Message type within the module, e.g. "policy".</param>
/// <param name="CorrelationId">Id a reply echoes.</param>
/// <param name="JsonPayload">Payload as JSON text.</param>
public sealed record ModuleMessage(string ModuleId, string Type, string CorrelationId, string JsonPayload);
