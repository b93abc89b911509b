/*
 * Registers an MCP server over HTTP whose list-tools and call-tool handlers both delegate to one
 * singleton McpToolFacade, and maps it at Path.
 */
namespace Obmelor.Server.Mcp;

/// <summary>
/// The MCP endpoint (<c>/mcp</c>, streamable HTTP, signed-in users only) over
/// <see cref="McpToolFacade"/>.
/// </summary>
public static class McpSetup
{
    public const string Path = "/mcp";

    public static IServiceCollection AddObmelorMcp(this IServiceCollection services)
    {
        services.AddSingleton<McpToolFacade>();
        // Each handler resolves the singleton facade from the request's service provider on every
        // call.
        services.AddMcpServer()
            .WithHttpTransport()
            .WithListToolsHandler((request, ct) => request.Services!.GetRequiredService<McpToolFacade>().ListAsync(request, ct))
            .WithCallToolHandler((request, ct) => request.Services!.GetRequiredService<McpToolFacade>().CallAsync(request, ct));
        return services;
    }

    /// <summary>
    /// RequireAuthorization applies the default authorization policy to the mapped MCP endpoints.
    /// </summary>
    public static IEndpointConventionBuilder MapObmelorMcp(this IEndpointRouteBuilder endpoints) =>
        endpoints.MapMcp(Path).RequireAuthorization();
}
