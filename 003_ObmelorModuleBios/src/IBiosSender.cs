using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bios;

/// <summary>
///     Asks an agent to collect its BIOS; Protocol §9.7.
/// </summary>
public interface IBiosSender
{
    /// <summary>
    /// The outcome says whether the request could be sent, not whether a report came back.
    /// </summary>
    Task<BiosSendOutcome> RequestCollectAsync(Guid agentId, CancellationToken ct = default);
}
