using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Enums;

namespace Obmelor.Tests.Server;

/// <summary>
/// The server program in-process, on its own temporary data directory: a fresh SQLite file, or a
/// fresh PostgreSQL database (engine <c>postgres</c>, from env <c>OBMELOR_TEST_POSTGRES</c>).
/// Configuration is this factory's alone (appsettings.json is not read): one user per
/// <see cref="UserRole"/> name, username = the name in lower case, password <see cref="PasswordOf"/>.
/// Use it as an xunit class fixture; subclass it to add settings or services.
/// </summary>
public class ObmelorFactory : WebApplicationFactory<Program>
{
    public const string Sqlite = "sqlite";
    public const string Postgres = "postgres";
    private const string PostgresVariable = "OBMELOR_TEST_POSTGRES";

    private readonly string _dataDirectory = Path.Combine(Path.GetTempPath(), "obmelor-tests", Guid.NewGuid().ToString("N"));
    private readonly string? _postgresConnectionString;

    public ObmelorFactory() : this(Sqlite)
    {
    }

    public ObmelorFactory(string engine)
    {
        Engine = engine;
        if (engine == Postgres)
            _postgresConnectionString = CreatePostgresDatabase();
    }

    /// <summary><c>sqlite</c> or <c>postgres</c>.</summary>
    public string Engine { get; }

    /// <summary>
    /// The engines to run on: SQLite always, PostgreSQL when <c>OBMELOR_TEST_POSTGRES</c> is set.
    /// For <c>[Theory, MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]</c>.
    /// </summary>
    public static TheoryData<string> Engines
    {
        get
        {
            var engines = new TheoryData<string> { Sqlite };
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(PostgresVariable)))
                engines.Add(Postgres);
            return engines;
        }
    }

    public static string PasswordOf(string username) => "pw-" + username;

    /// <summary>Adds or overrides configuration keys (e.g. <c>Groups:0:Key</c>).</summary>
    protected virtual void AddSettings(IDictionary<string, string?> settings)
    {
    }

    /// <summary>Registers extra services after the program's own.</summary>
    protected virtual void ConfigureServices(IServiceCollection services)
    {
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        var settings = new Dictionary<string, string?>
        {
            ["DataDirectory"] = _dataDirectory,
            ["Database:Provider"] = Engine,
            ["Database:ConnectionString"] = _postgresConnectionString ?? "",
            ["Audit:BufferSize"] = "1",
            ["Logging:LogLevel:Default"] = "Warning"
        };
        var index = 0;
        foreach (var name in Enum.GetNames<UserRole>())
        {
            var username = name.ToLowerInvariant();
            settings[$"Users:{index}:Username"] = username;
            settings[$"Users:{index}:Password"] = PasswordOf(username);
            settings[$"Users:{index++}:Role"] = name;
        }
        AddSettings(settings);
        // Settings given this way are seen by Program before it builds the app; appsettings.json
        // is dropped when the app is built.
        foreach (var (key, value) in settings)
            builder.UseSetting(key, value);

        builder.ConfigureAppConfiguration(config =>
        {
            foreach (var json in config.Sources.OfType<JsonConfigurationSource>().ToList())
                config.Sources.Remove(json);
        });
        builder.ConfigureServices(ConfigureServices);
    }

    /// <summary>A client that keeps cookies and does not follow redirects, not signed in.</summary>
    public HttpClient CreateAnonymousClient() =>
        CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>A client signed in through <c>POST /account/login</c> as the user of that role.</summary>
    public Task<HttpClient> SignInAsync(UserRole role) => SignInAsync(role.ToString().ToLowerInvariant());

    /// <summary>A client signed in as <paramref name="username"/>; throws when sign-in fails.</summary>
    public async Task<HttpClient> SignInAsync(string username, string? password = null)
    {
        var client = CreateAnonymousClient();
        var response = await client.PostAsync("/account/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = username,
            ["password"] = password ?? PasswordOf(username)
        }));
        if ((int)response.StatusCode != 302)
            throw new InvalidOperationException($"Sign-in as {username} answered {(int)response.StatusCode}.");
        return client;
    }

    /// <summary>
    /// Connects an agent over the SignalR hub and returns once the host lists it as connected.
    /// </summary>
    public async Task<TestAgent> ConnectAgentAsync(Guid? id = null, string hostname = "test-host", string operatingSystem = "Windows", params string[] tags)
    {
        var agentId = id ?? Guid.NewGuid();
        var server = Server;
        var query = $"agentId={agentId}&hostname={Uri.EscapeDataString(hostname)}&os={Uri.EscapeDataString(operatingSystem)}&tags={Uri.EscapeDataString(string.Join(',', tags))}";
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(server.BaseAddress, "hubs/agent?" + query), options =>
            {
                options.Transports = HttpTransportType.WebSockets;
                options.SkipNegotiation = true;
                options.WebSocketFactory = async (context, ct) => await server.CreateWebSocketClient().ConnectAsync(context.Uri, ct);
            })
            .Build();
        var agent = new TestAgent(agentId, connection);
        await connection.StartAsync();

        var host = Services.GetRequiredService<IModuleHost>();
        await WaitUntilAsync(() => Task.FromResult(host.GetConnectedAgentIds().Contains(agentId)));
        return agent;
    }

    /// <summary>The <c>data</c> of an API answer; fails the test, with the body, unless it is a 200.</summary>
    public static async Task<JsonElement> DataAsync(HttpResponseMessage response)
    {
        Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
    }

    /// <summary>Polls <paramref name="condition"/> until it holds; throws after the timeout (default 10 s).</summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition, TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(25);
        }
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        SqliteConnection.ClearAllPools();
        try
        {
            Directory.Delete(_dataDirectory, recursive: true);
        }
        catch (IOException)
        {
        }
        if (_postgresConnectionString is not null)
        {
            NpgsqlConnection.ClearAllPools();
            await using var admin = new NpgsqlConnection(Environment.GetEnvironmentVariable(PostgresVariable));
            await admin.OpenAsync();
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{new NpgsqlConnectionStringBuilder(_postgresConnectionString).Database}\" WITH (FORCE)", admin);
            await drop.ExecuteNonQueryAsync();
        }
        GC.SuppressFinalize(this);
    }

    private static string CreatePostgresDatabase()
    {
        var baseConnection = Environment.GetEnvironmentVariable(PostgresVariable)
            ?? throw new InvalidOperationException($"{PostgresVariable} is not set.");
        var database = "obmelor_test_" + Guid.NewGuid().ToString("N");
        using (var admin = new NpgsqlConnection(baseConnection))
        {
            admin.Open();
            using var create = new NpgsqlCommand($"CREATE DATABASE \"{database}\"", admin);
            create.ExecuteNonQuery();
        }
        return new NpgsqlConnectionStringBuilder(baseConnection) { Database = database }.ToString();
    }
}
