using System.Text.Json;

namespace Obmelor.Module.Abstractions;

/// <summary>
/// A tool the host offers over MCP. The caller must hold <see cref="RequiredPermission"/>; a
/// destructive tool runs only when the caller's <c>confirm</c> argument equals
/// <see cref="GetConfirmationValueAsync"/>.
/// </summary>
public interface IModuleMcpTool
{
    /// <summary>Tool name in snake case, e.g. "bios_agent_settings".</summary>
    string Name { get; }

    string Description { get; }

    string RequiredPermission { get; }

    bool IsDestructive { get; }

    /// <summary>JSON schema of the arguments.</summary>
    JsonElement InputSchema { get; }

    /// <summary>The value <c>confirm</c> must equal; null when the tool cannot run.</summary>
    Task<string?> GetConfirmationValueAsync(ModuleMcpToolContext context, CancellationToken ct);

    /// <summary>Runs the tool; the result is returned as JSON.</summary>
    Task<object?> ExecuteAsync(ModuleMcpToolContext context, CancellationToken ct);
}
