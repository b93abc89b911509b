using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Abstractions;
using Obmelor.Module.Bitlocker;
using Obmelor.Shared.Enums;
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

    public static ClaimsPrincipal User(UserRole role) => new(new ClaimsIdentity(
        [new Claim(ClaimTypes.Name, role.ToString().ToLowerInvariant()), new Claim(ClaimTypes.Role, role.ToString())], "test"));

    /// <summary>Runs an MCP tool the way the host does, as the Admin user, with its arguments.</summary>
    public static async Task<JsonElement> RunToolAsync(ObmelorFactory factory, string name, object arguments)
    {
        using var scope = factory.Services.CreateScope();
        var tool = scope.ServiceProvider.GetServices<IModuleMcpTool>().Single(t => t.Name == name);
        var args = JsonSerializer.SerializeToElement(arguments).EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone());
        var result = await tool.ExecuteAsync(new ModuleMcpToolContext(scope.ServiceProvider, args, "admin"), default);
        return JsonSerializer.SerializeToElement(result);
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
