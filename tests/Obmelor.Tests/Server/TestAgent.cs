using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR.Client;
using Obmelor.Module.Abstractions;

namespace Obmelor.Tests.Server;

/// <summary>
/// An agent connected to the in-process server's hub: records every message the server sends it
/// and sends <see cref="ModuleMessage"/>s as the agent.
/// </summary>
public sealed class TestAgent : IAsyncDisposable
{
    private readonly ConcurrentQueue<ModuleMessage> _received = new();

    public TestAgent(Guid id, HubConnection connection)
    {
        Id = id;
        Connection = connection;
        connection.On<ModuleMessage>("ReceiveModuleMessage", message => _received.Enqueue(message));
    }

    public Guid Id { get; }

    public HubConnection Connection { get; }

    /// <summary>The messages received so far, oldest first.</summary>
    public IReadOnlyList<ModuleMessage> Received => _received.ToArray();

    /// <summary>
    /// Sends a frame as this agent; returns once the server's handlers of
    /// <see cref="ModuleMessageReceivedEvent"/> have run.
    /// </summary>
    public Task SendAsync(ModuleMessage message) => Connection.InvokeAsync("SendModuleMessage", message);

    /// <summary>Waits for the first received message that matches (default 10 s).</summary>
    public async Task<ModuleMessage> WaitForMessageAsync(Func<ModuleMessage, bool> match, TimeSpan? timeout = null)
    {
        ModuleMessage? found = null;
        await ObmelorFactory.WaitUntilAsync(() => Task.FromResult((found = Received.FirstOrDefault(match)) is not null), timeout);
        return found!;
    }

    public ValueTask DisposeAsync() => Connection.DisposeAsync();
}
