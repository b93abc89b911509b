using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Abstractions;
using Obmelor.Module.Bitlocker;
using Obmelor.Shared.Enums;
using Obmelor.Tests.Mcp;
using Obmelor.Tests.Server;

namespace Obmelor.Tests.Bitlocker;

/// <summary>The agent messages and calls the BitLocker tests share.</summary>
internal static class BitlockerTestData
{
    public const string Password = "111111-222222-333333-444444-555555-666666-777777-888888";

    public static BitlockerVolumeStatusDto Os(string conversion = "FullyEncrypted", string protection = "On",
        string method = "XtsAes256", BitlockerReadiness readiness = BitlockerReadiness.Ready, params string[] protectors) =>
        new("C:", BitlockerVolumeType.OperatingSystem, 237.5, conversion, conversion == "FullyEncrypted" ? 100 : 0, method,
            protection, "Unlocked", null, protectors.Length == 0 ? ["Tpm", "RecoveryPassword"] : protectors, readiness);

    public static ModuleMessage Status(params BitlockerVolumeStatusDto[] volumes) =>
        new("bitlocker", "status", "s-" + Guid.NewGuid(), BitlockerStatusReport.Serialize(new BitlockerStatusReport(volumes)));

    public static ModuleMessage Escrow(bool complete, params (string Mount, string ProtectorId)[] keys) =>
        new("bitlocker", "escrow", "e-" + Guid.NewGuid(), JsonSerializer.Serialize(new
        {
            volumes = keys.Select(k => new { mountPoint = k.Mount, protectorId = k.ProtectorId, recoveryPassword = Password }),
            complete
        }));

    public static string NewProtector() => Guid.NewGuid().ToString("B").ToUpperInvariant();

    /// <summary>Sends the status and waits until the store holds it.</summary>
    public static async Task ReportAsync(ObmelorFactory factory, TestAgent agent, params BitlockerVolumeStatusDto[] volumes)
    {
        await agent.SendAsync(Status(volumes));
        var store = factory.Services.GetRequiredService<IBitlockerVolumeStore>();
        await ObmelorFactory.WaitUntilAsync(async () => (await store.GetAsync(agent.Id, default)).Volumes.Count == volumes.Length);
    }

    /// <summary>Calls an MCP tool over <c>/mcp</c> as the user of that role; a tool error throws with its text.</summary>
    public static async Task<JsonElement> RunToolAsync(ObmelorFactory factory, string name, object arguments, UserRole role = UserRole.Admin)
    {
        var client = await factory.SignInAsync(role);
        var result = await McpTests.CallAsync(client, "tools/call", new { name, arguments });
        if (result.TryGetProperty("isError", out var isError) && isError.GetBoolean())
            throw new InvalidOperationException(McpTests.Text(result));
        return JsonDocument.Parse(McpTests.Text(result)).RootElement.Clone();
    }

    public static async Task<JsonElement> DataAsync(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
}

/// <summary>The shared server with one tag group, <c>lab</c>, for the policy targeting tests.</summary>
public sealed class BitlockerFactory : ObmelorFactory
{
    protected override void AddSettings(IDictionary<string, string?> settings)
    {
        settings["Groups:0:Kind"] = "Tag";
        settings["Groups:0:Key"] = "lab";
        settings["Groups:0:Name"] = "Lab";
        settings["Groups:0:Filters:0:Group"] = "ConnectionFields";
        settings["Groups:0:Filters:0:FieldPath"] = "Tags";
        settings["Groups:0:Filters:0:Operator"] = "StartsWith";
        settings["Groups:0:Filters:0:Value"] = "lab";
    }
}
