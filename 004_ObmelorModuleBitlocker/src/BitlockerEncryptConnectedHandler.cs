using Obmelor.Module.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// An agent that was offline does not fail its running encryption for standing still: when it connects, the
/// operation's clock starts again.
/// </summary>
public sealed class BitlockerEncryptConnectedHandler : IAgentEventHandler<AgentConnectedEvent>
{
    private readonly IServiceScopeFactory _scopes;

    public BitlockerEncryptConnectedHandler(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
    }

    public async Task HandleAsync(AgentConnectedEvent e, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var ops = scope.ServiceProvider.GetRequiredService<IBitlockerProtectOpStore>();
        if (await ops.GetAsync(e.AgentId, ct) is { Kind: BitlockerProtectOp.EncryptKind, Running: true } op)
            await ops.UpsertAsync(op with { UpdatedAt = e.OccurredAt }, ct);
    }
}
