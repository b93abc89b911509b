// Stand-in agent: a plain console program standing in for the managed device's agent, which is
// another program and not part of this tree. It connects to the server's agent hub with the id,
// hostname, OS and tags given on its command line, prints every message the server sends as one
// JSON line, and sends each JSON line typed on standard input
// ({"moduleId":…,"type":…,"correlationId":…,"payload":{…}}) as a ModuleMessage. It answers
// nothing by itself.
//
// dotnet run --project stubs/Obmelor.Agent.Stub -- --server http://localhost:5000 --id <guid> --hostname pc-1 --os Windows --tags lab,floor2
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Obmelor.Module.Abstractions;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i + 1 < args.Length; i += 2)
    options[args[i].TrimStart('-')] = args[i + 1];

var server = options.GetValueOrDefault("server", "http://localhost:5000").TrimEnd('/');
var id = options.TryGetValue("id", out var given) ? Guid.Parse(given) : Guid.NewGuid();
var query = $"agentId={id}&hostname={Uri.EscapeDataString(options.GetValueOrDefault("hostname", Environment.MachineName))}"
    + $"&os={Uri.EscapeDataString(options.GetValueOrDefault("os", "Windows"))}&tags={Uri.EscapeDataString(options.GetValueOrDefault("tags", ""))}";

var connection = new HubConnectionBuilder().WithUrl($"{server}/hubs/agent?{query}").WithAutomaticReconnect().Build();
connection.On<ModuleMessage>("ReceiveModuleMessage", message =>
{
    Console.WriteLine(JsonSerializer.Serialize(new
    {
        moduleId = message.ModuleId,
        type = message.Type,
        correlationId = message.CorrelationId,
        payload = ParsePayload(message.JsonPayload)
    }));
});

await connection.StartAsync();
Console.Error.WriteLine($"Connected to {server} as agent {id}. Type one JSON message per line; Ctrl+C quits.");

using var quit = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit.Cancel(); };

try
{
    while (await Console.In.ReadLineAsync(quit.Token) is { } line)
    {
        if (string.IsNullOrWhiteSpace(line))
            continue;
        try
        {
            var json = JsonNode.Parse(line)!.AsObject();
            var message = new ModuleMessage(
                (string?)json["moduleId"] ?? string.Empty,
                (string?)json["type"] ?? string.Empty,
                (string?)json["correlationId"] ?? Guid.NewGuid().ToString(),
                json["payload"]?.ToJsonString() ?? "{}");
            await connection.InvokeAsync("SendModuleMessage", message, quit.Token);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or HubException)
        {
            Console.Error.WriteLine($"Not sent: {ex.Message}");
        }
    }
    // Standard input closed: stay connected until Ctrl+C.
    await Task.Delay(Timeout.Infinite, quit.Token);
}
catch (OperationCanceledException)
{
}
await connection.DisposeAsync();

static JsonNode? ParsePayload(string? payload)
{
    if (string.IsNullOrEmpty(payload))
        return null;
    try { return JsonNode.Parse(payload); }
    catch (JsonException) { return JsonValue.Create(payload); }
}
