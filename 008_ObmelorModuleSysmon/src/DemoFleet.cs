using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Sysmon;

/// <summary>
/// Development-only demo fleet: overlays every real agent whose hostname starts with
/// <see cref="HostnamePrefix"/> with deterministic canned Sysmon state instead of
/// querying the (absent) agents. Off unless BOTH the host environment is Development
/// and <c>Modules:Sysmon:DemoFleet=true</c> - so production never sees fake data. The
/// agents themselves are real; create them with scripts/dev/Seed-SysmonDemoAgents.ps1.
/// </summary>
public sealed class SysmonDemoFleet
{
    public const string HostnamePrefix = "DEMO-";
    public const string ConfigKey = "Modules:Sysmon:DemoFleet";

    /// <summary>Fixed seed: the same cohorts on every deployment (screenshot-stable).</summary>
    private const int RandomSeed = 20260924;

    /// <summary>How long a simulated rollout spreads across the fleet.</summary>
    public TimeSpan DeploySpread { get; init; } = TimeSpan.FromSeconds(30);

    private const string DemoConfigFile = @"C:\ProgramData\Hermes\ModuleFiles\sysmon-config.xml";

    /// <summary>Sample configuration used when no usable revision exists yet.</summary>
    internal const string FixtureXml =
        "<Sysmon schemaversion=\"4.90\">\r\n" +
        "  <HashAlgorithms>md5,sha256,IMPHASH</HashAlgorithms>\r\n" +
        "  <CheckRevocation/>\r\n" +
        "  <EventFiltering>\r\n" +
        "    <RuleGroup name=\"Office spawning a shell\" groupRelation=\"and\">\r\n" +
        "      <ProcessCreate onmatch=\"include\">\r\n" +
        "        <ParentImage condition=\"contains any\">winword.exe;excel.exe;powerpnt.exe</ParentImage>\r\n" +
        "        <Image condition=\"end with\">cmd.exe</Image>\r\n" +
        "      </ProcessCreate>\r\n" +
        "    </RuleGroup>\r\n" +
        "    <RuleGroup name=\"Signed Microsoft noise\" groupRelation=\"or\">\r\n" +
        "      <ProcessCreate onmatch=\"exclude\">\r\n" +
        "        <Image condition=\"is\">C:\\Windows\\System32\\svchost.exe</Image>\r\n" +
        "        <IntegrityLevel condition=\"is\">System</IntegrityLevel>\r\n" +
        "      </ProcessCreate>\r\n" +
        "    </RuleGroup>\r\n" +
        "    <RuleGroup name=\"Remote management\" groupRelation=\"or\">\r\n" +
        "      <NetworkConnect onmatch=\"include\">\r\n" +
        "        <DestinationPort condition=\"is\">3389</DestinationPort>\r\n" +
        "        <DestinationPort condition=\"is\">5985</DestinationPort>\r\n" +
        "      </NetworkConnect>\r\n" +
        "    </RuleGroup>\r\n" +
        "    <RuleGroup name=\"\" groupRelation=\"or\">\r\n" +
        "      <DnsQuery onmatch=\"exclude\">\r\n" +
        "        <QueryName condition=\"end with\">.microsoft.com</QueryName>\r\n" +
        "        <QueryName condition=\"end with\">.windowsupdate.com</QueryName>\r\n" +
        "      </DnsQuery>\r\n" +
        "    </RuleGroup>\r\n" +
        "  </EventFiltering>\r\n" +
        "</Sysmon>";

    private readonly SysmonStatusStore _status;
    private readonly SysmonRevisionStore _revisions;
    private readonly IModuleAgentNotifier? _notifier;

    public SysmonDemoFleet(
        SysmonStatusStore status,
        SysmonRevisionStore revisions,
        IModuleAgentNotifier? notifier = null)
    {
        _status = status;
        _revisions = revisions;
        _notifier = notifier;
    }

    /// <summary>Activation requires BOTH Development and the explicit config switch.</summary>
    public static bool IsEnabled(IHostEnvironment environment, IConfiguration configuration)
        => environment.IsDevelopment()
            && bool.TryParse(configuration[ConfigKey], out var on) && on;

    /// <summary>
    /// Replaced wholesale by Seed rather than mutated, so readers on other threads see either the
    /// old set or the new one, never a half-built set.
    /// </summary>
    private volatile HashSet<Guid> _members = [];
    private volatile HashSet<Guid> _connected = [];

    /// <summary>The demo agent ids - the module excludes these from real updates.</summary>
    public bool IsDemo(Guid agentId) => _members.Contains(agentId);

    /// <summary>Demo agents whose row reports connected (feeds the Agents counters).</summary>
    public IReadOnlyCollection<Guid> ConnectedIds => _connected;

    /// <summary>
    /// (Re)plants canned state for <paramref name="agents"/>: a spread of driver versions,
    /// installed-config matches and drift, a few unreadable or missing installs, non-Windows
    /// agents marked unsupported, and a deployment of <paramref name="revisionId"/> recorded
    /// for part of the connected fleet.
    /// </summary>
    public void Seed(IReadOnlyList<ModuleAgentInfo> agents, int revisionId)
    {
        // An unknown revision fails here, before any store is touched.
        var revision = _revisions.Get(revisionId)
            ?? throw new ArgumentException($"Revision {revisionId} not found.", nameof(revisionId));
        // This hash is derived from the revision id, so it is stable for a given revision and
        // differs from its expected hash unless the hashes happen to collide.
        var driftHash = SysmonConfigValidator.ComputeHash(
            Encoding.UTF8.GetBytes($"demo drift {revisionId}"));
        var rng = new Random(RandomSeed);
        var now = DateTime.Now;

        var ids = new HashSet<Guid>();
        var connected = new HashSet<Guid>();
        var deployers = new List<Guid>();
        // Both stores are told these ids are transient before any state is planted for them.
        _status.MarkTransient(agents.Select(a => a.AgentId));
        _revisions.MarkTransient(agents.Select(a => a.AgentId));
        // Sorting by hostname fixes the order in which the seeded random stream is used. With the
        // same agents, every run then gives each host the same roll.
        foreach (var agent in agents.OrderBy(a => a.Hostname, StringComparer.OrdinalIgnoreCase))
        {
            ids.Add(agent.AgentId);
            // This draw comes before the platform check, so non-Windows agents use up the same
            // number of values and the rolls of the Windows agents after them stay put.
            var lastData = now.AddSeconds(-rng.Next(20, 900));

            // Matched case-insensitively. Any other value, including a different spelling of the
            // same platform, is marked unsupported and still counts as connected.
            if (!agent.OperatingSystem.Equals("Windows", StringComparison.OrdinalIgnoreCase))
            {
                _status.MarkUnsupported(agent.AgentId, lastData);
                connected.Add(agent.AgentId);
                continue;
            }

            // Biased driver mix: mostly current, some one behind, a few old, ~4% none.
            var roll = rng.NextDouble();
            // Cumulative thresholds: 70% get 15.22, 20% get 15.15, 6% get 14.16 and 4% have no
            // driver.
            var (binary, schema) = roll switch
            {
                < 0.70 => ("15.22", (string?)"4.91"),     // current
                < 0.90 => ("15.15", (string?)"4.90"),     // one behind
                < 0.96 => ("14.16", (string?)"4.83"),     // old
                _ => ((string?)null, (string?)null),      // not installed
            };

            // All four values are drawn on every pass, even when a branch ignores them, so one
            // agent's outcome never shifts the rolls of the next.
            var d = rng.NextDouble();
            var hashRoll = rng.NextDouble();
            var declared = rng.NextDouble() < 0.85;
            var driftForce = rng.NextDouble() < 0.18;
            // A d below 0.02 leaves an installed agent with no report written here, so it appears
            // the way an agent that never reported would.
            if (d >= 0.02 || binary is null)
            {
                if (binary is null)
                    _status.SetReport(agent.AgentId, new SysmonStatusReport(
                        Installed: false, ServiceName: null, ServicePath: null, BinaryVersion: null,
                        DriverSchemaVersion: null, ConfigLoaded: false, ConfigHash: null,
                        ConfigFile: null, InstalledSchema: null, Error: null), lastData);
                else if (d < 0.04)
                    // Collected but unreadable - "cannot verify" must never read as drift.
                    _status.SetReport(agent.AgentId, Report(binary, schema, null) with
                    {
                        Error = "Access denied reading the Sysmon driver configuration",
                    }, lastData);
                else
                    _status.SetReport(agent.AgentId, Report(binary, schema,
                        hashRoll < 0.08 ? null : driftForce ? driftHash : revision.ExpectedHash), lastData);
            }

            // Installed agents in the 0.04-0.09 slice stay disconnected and out of the rollout.
            if (binary is null || d is not (>= 0.04 and < 0.09))
            {
                connected.Add(agent.AgentId);
                if (binary is not null && declared)
                    deployers.Add(agent.AgentId);
            }
        }

        // Timeline: the declared subset records a deployment of the revision.
        if (deployers.Count > 0)
            _revisions.RecordDeployment(revisionId, deployers, "demo");

        // These are published only after the loop finishes, so IsDemo and ConnectedIds never see a
        // partly seeded fleet.
        _members = ids;
        _connected = connected;
    }

    /// <summary>
    /// Plays the remote apply for the named agents: a randomized spread inside the window,
    /// each installed agent landing as a row report that names <paramref name="hash"/>,
    /// followed by the normal agent notification. Fire-and-forget from the deploy request -
    /// the UI polls like it would against real agents.
    /// </summary>
    public async Task SimulateDeployAsync(
        IReadOnlyCollection<Guid> agentIds, string hash, CancellationToken ct)
    {
        // Seeding with the count keeps one batch size on the same timing every run. Two batches of
        // equal size get the same offsets, though they may land on different agents.
        var rng = new Random(RandomSeed ^ agentIds.Count);
        var schedule = agentIds
            .Select(id => (id, after: TimeSpan.FromMilliseconds(
                rng.NextDouble() * DeploySpread.TotalMilliseconds)))
            .OrderBy(x => x.after)
            .ToList();
        var elapsed = TimeSpan.Zero;
        foreach (var (id, after) in schedule)
        {
            // The schedule is sorted, so each wait is only the gap since the previous landing.
            // Offsets of 3s, 3s and 10s wait 3s, then nothing, then 7s.
            if (after > elapsed)
            {
                await Task.Delay(after - elapsed, ct);
                elapsed = after;
            }
            // Agents that are not installed, have no status row or are not demo members still use
            // a slot in the schedule, but they are skipped and get no report or notification.
            var current = _status.Get(id)?.Report;
            if (!IsDemo(id) || current is null || !current.Installed)
                continue;
            _status.SetReport(id,
                current with { ConfigLoaded = true, ConfigHash = hash, ConfigFile = DemoConfigFile, Error = null },
                DateTime.Now);
            // The report is stored before the notification, so anything the notification triggers
            // already sees the new hash.
            await SysmonMessages.NotifyAsync(_notifier, NullLogger.Instance, id, ct);
        }
    }

    private static SysmonStatusReport Report(string binary, string? schema, string? hash) =>
        new(Installed: true, ServiceName: "Sysmon64",
            ServicePath: @"C:\Windows\Sysmon64.exe", BinaryVersion: binary,
            DriverSchemaVersion: schema, ConfigLoaded: hash is not null,
            ConfigHash: hash, ConfigFile: hash is null ? null : DemoConfigFile,
            InstalledSchema: schema, Error: null);
}

/// <summary>
/// Opt-in startup step for the demo fleet: after a short delay it looks up the demo agents,
/// picks a usable revision (adding the sample fixture when none exists) and runs
/// <see cref="SysmonDemoFleet.Seed"/> once.
///
/// Always registered; it does nothing unless <see cref="SysmonDemoFleet.IsEnabled"/> holds
/// when it is constructed.
/// </summary>
public sealed class SysmonDemoFleetSeeder : BackgroundService
{
    public TimeSpan StartDelay { get; init; } = TimeSpan.FromSeconds(5);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SysmonDemoFleet _demo;
    private readonly SysmonRevisionStore _revisions;
    private readonly bool _enabled;
    private readonly ILogger<SysmonDemoFleetSeeder> _logger;

    public SysmonDemoFleetSeeder(
        IServiceScopeFactory scopeFactory,
        SysmonDemoFleet demo,
        SysmonRevisionStore revisions,
        IHostEnvironment environment,
        IConfiguration configuration,
        ILogger<SysmonDemoFleetSeeder> logger)
    {
        _scopeFactory = scopeFactory;
        _demo = demo;
        _revisions = revisions;
        // This is read once, at construction. Changing the switch later has no effect until the
        // host restarts.
        _enabled = SysmonDemoFleet.IsEnabled(environment, configuration);
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_enabled)
            return;

        try
        {
            // The delay is an allowance for other startup work before agents are queried.
            // Cancelling during it exits without logging.
            await Task.Delay(StartDelay, stoppingToken);
            using var scope = _scopeFactory.CreateScope();
            var host = scope.ServiceProvider.GetRequiredService<IModuleHost>();
            var ids = await host.GetMatchingAgentIdsAsync(
                [new Obmelor.Shared.DTOs.CollectionFilterDto
                {
                    Group = Obmelor.Shared.Enums.FilterGroup.ConnectionFields,
                    FieldPath = "Hostname",
                    Operator = Obmelor.Shared.Enums.FilterOperator.StartsWith,
                    Value = SysmonDemoFleet.HostnamePrefix,
                }], stoppingToken);
            // A warning here rather than an error: the switch is on, but there are no demo agents
            // to seed.
            if (ids.Count == 0)
            {
                _logger.LogWarning(
                    "Sysmon demo fleet is ON but no {Prefix}* agents exist - run scripts/dev/Seed-SysmonDemoAgents.ps1",
                    SysmonDemoFleet.HostnamePrefix);
                return;
            }

            var agents = await host.GetAgentsAsync(ids, stoppingToken);
            // Anchor on the first saved revision that is not known to be invalid and still
            // has its content; otherwise add the sample fixture.
            var anchor = _revisions.GetAll().FirstOrDefault(r =>
                r.Valid != false && _revisions.GetContent(r.Id) is not null)
                ?? await AddFixtureAsync();
            _demo.Seed(agents, anchor.Id);
            _logger.LogWarning(
                "Sysmon demo fleet ON (Development only): seeded {Count} demo agents against revision {Revision}",
                agents.Count, anchor.Id);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so a seeding problem does not stop the host.
            _logger.LogError(ex, "Sysmon demo fleet seeding failed");
        }
    }

    /// <summary>Adds the sample XML as a revision (parsed and validated).</summary>
    private Task<SysmonRevision> AddFixtureAsync()
    {
        var content = Encoding.UTF8.GetBytes(SysmonDemoFleet.FixtureXml);
        var document = SysmonConfigDocument.Load(content);
        // The fixture is stored even if validation fails, with its Valid flag and issues recorded
        // alongside it.
        var validation = SysmonConfigRules.Validate(document, null);
        return _revisions.AddAsync("demo-fleet.xml", "demo", content, null, new SysmonRevisionInfo(
            Name: "demo fleet baseline",
            SourceAgentId: null,
            Origin: "demo",
            SchemaVersion: document.SchemaVersion,
            Valid: validation.Valid,
            ValidationIssues: [.. validation.Errors.Select(e => e.Message)],
            ExpectedHash: null));
    }
}
