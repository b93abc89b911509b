using Obmelor.Shared.Enums;

namespace Obmelor.Module.Abstractions;

/// <summary>
/// Operating-system checks for modules that manage only some platforms.
/// </summary>
public static class ModuleOsSupport
{
    /// <summary>Windows and nothing else.</summary>
    public static IReadOnlyCollection<AgentOperatingSystem> WindowsOnly { get; } = [AgentOperatingSystem.Windows];

    /// <summary>
    /// The family named by an agent's operating-system text, matched case-insensitively against the
    /// enum names; anything else is <see cref="AgentOperatingSystem.Unknown"/>.
    /// </summary>
    public static AgentOperatingSystem Parse(string? operatingSystem)
    {
        foreach (var os in Enum.GetValues<AgentOperatingSystem>())
        {
            if (string.Equals(os.ToString(), operatingSystem?.Trim(), StringComparison.OrdinalIgnoreCase))
                return os;
        }
        return AgentOperatingSystem.Unknown;
    }

    /// <summary>Whether <paramref name="os"/> is in <paramref name="supported"/>; null supports every system.</summary>
    public static bool Supports(IReadOnlyCollection<AgentOperatingSystem>? supported, AgentOperatingSystem os)
        => supported is null || supported.Contains(os);

    /// <summary>
    /// Those of <paramref name="agentIds"/> the host knows whose operating system is not supported,
    /// read in one batched lookup. Agents the host does not know are not returned.
    /// </summary>
    public static async Task<IReadOnlyCollection<Guid>> UnsupportedAgentsAsync(
        IModuleHost host,
        IReadOnlyCollection<AgentOperatingSystem>? supported,
        IReadOnlyCollection<Guid> agentIds,
        CancellationToken ct)
    {
        if (supported is null || agentIds.Count == 0)
            return [];

        var agents = await host.GetAgentsAsync(agentIds, ct);
        return agents
            .Where(a => !Supports(supported, Parse(a.OperatingSystem)))
            .Select(a => a.AgentId)
            .ToList();
    }
}
