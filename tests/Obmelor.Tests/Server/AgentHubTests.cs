/*
 * Exercises the agent hub through one test server shared by all tests in the class: connecting
 * agents, the module host's view of them, sending messages to agents, and raising agent events to
 * handlers. RecordingFactory registers a throwing handler ahead of one that records into a
 * singleton Recorder. Recorded events therefore show both that events reach handlers and that a
 * failing handler does not stop the next one. Because the server and recorder are shared, each
 * test filters events by its own agent id.
 */
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Abstractions;

namespace Obmelor.Tests.Server;

public class AgentHubTests : IClassFixture<AgentHubTests.RecordingFactory>
{
    public sealed class Recorder
    {
        /// <summary>
        /// Scoped handlers write this list and tests read it, and both lock the list itself.
        /// </summary>
        public List<object> Events { get; } = [];
    }

    private sealed class ThrowingHandler : IAgentEventHandler<ModuleMessageReceivedEvent>
    {
        public Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct) => throw new InvalidOperationException("boom");
    }

    private sealed class RecordingHandler(Recorder recorder) : IAgentEventHandler<ModuleMessageReceivedEvent>, IAgentEventHandler<AgentConnectedEvent>
    {
        public Task HandleAsync(ModuleMessageReceivedEvent e, CancellationToken ct) => Record(e);

        public Task HandleAsync(AgentConnectedEvent e, CancellationToken ct) => Record(e);

        private Task Record(object e)
        {
            lock (recorder.Events)
                recorder.Events.Add(e);
            return Task.CompletedTask;
        }
    }

    public sealed class RecordingFactory : ObmelorFactory
    {
        protected override void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<Recorder>();
            // The throwing handler comes first, so the recording one only runs if it is isolated.
            services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, ThrowingHandler>();
            services.AddScoped<IAgentEventHandler<ModuleMessageReceivedEvent>, RecordingHandler>();
            services.AddScoped<IAgentEventHandler<AgentConnectedEvent>, RecordingHandler>();
        }
    }

    private readonly RecordingFactory _factory;
    private readonly IModuleHost _host;
    private readonly Recorder _recorder;

    public AgentHubTests(RecordingFactory factory)
    {
        _factory = factory;
        _host = factory.Services.GetRequiredService<IModuleHost>();
        _recorder = factory.Services.GetRequiredService<Recorder>();
    }

    private T[] Recorded<T>()
    {
        // Copies the matching events under the lock, so callers can enumerate them while handlers
        // keep adding.
        lock (_recorder.Events)
            return _recorder.Events.OfType<T>().ToArray();
    }

    [Fact]
    public async Task Connect_UpsertsTheAgent_JoinsTheConnectedSet_AndRaisesAgentConnected_UntilItDisconnects()
    {
        var agent = await _factory.ConnectAgentAsync(hostname: "pc-1", operatingSystem: "Linux");

        // Asking for the agent plus an unknown id returns only the agent, online, with its
        // hostname and system.
        var info = Assert.Single(await _host.GetAgentsAsync([agent.Id, Guid.NewGuid()]));
        Assert.Equal(new ModuleAgentInfo(agent.Id, "pc-1", "Linux", true), info);
        Assert.Contains(agent.Id, _host.GetConnectedAgentIds());
        await ObmelorFactory.WaitUntilAsync(() => Task.FromResult(Recorded<AgentConnectedEvent>().Any(e => e.AgentId == agent.Id && e.Hostname == "pc-1")));

        await agent.DisposeAsync();
        await ObmelorFactory.WaitUntilAsync(() => Task.FromResult(!_host.GetConnectedAgentIds().Contains(agent.Id)));
        // After it disconnects, the agent is still known but no longer online.
        Assert.False(Assert.Single(await _host.GetAgentsAsync([agent.Id])).IsOnline);
    }

    [Fact]
    public async Task SendToAgent_ReachesAConnectedAgent_AndAnswersFalseForAnOfflineOne()
    {
        await using var agent = await _factory.ConnectAgentAsync();
        var sender = _factory.Services.GetRequiredService<IModuleMessageSender>();
        var message = new ModuleMessage("probe", "ping", "c-1", """{"n":1}""");

        Assert.True(await sender.SendToAgentAsync(agent.Id, message));
        Assert.Equal(message, await agent.WaitForMessageAsync(m => m.CorrelationId == "c-1"));
        // A random id has no connection, so the send reports false.
        Assert.False(await sender.SendToAgentAsync(Guid.NewGuid(), message));
    }

    [Fact]
    public async Task AgentFrame_IsRaisedToEveryHandler_AndOneThatThrowsDoesNotStopTheNext()
    {
        await using var agent = await _factory.ConnectAgentAsync();
        var message = new ModuleMessage("probe", "state", "c-2", "{}");

        await agent.SendAsync(message);

        // A single event for this agent shows that the recording handler ran once, after the
        // throwing one failed on the same frame.
        var received = Assert.Single(Recorded<ModuleMessageReceivedEvent>(), e => e.AgentId == agent.Id);
        Assert.Equal(message, received.Message);
    }
}
