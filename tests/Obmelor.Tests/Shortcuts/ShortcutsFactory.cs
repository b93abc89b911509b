using System.Net.Http.Json;
using System.Text.Json;
using Obmelor.Module.Abstractions;
using Obmelor.Module.Shortcuts;
using Obmelor.Shared.DTOs;
using Obmelor.Shared.Shortcuts;
using Obmelor.Tests.Mcp;
using Obmelor.Tests.Server;

namespace Obmelor.Tests.Shortcuts;

/// <summary>The lab-tag server (<see cref="LabTagFactory"/>) and the shortcuts calls the tests make.</summary>
public class ShortcutsFactory : LabTagFactory
{
    public ShortcutsFactory() : this(Sqlite)
    {
    }

    protected ShortcutsFactory(string engine) : base(engine)
    {
    }

    /// <summary>A factory of its own on the given engine, for the tests that run on each.</summary>
    public sealed class OnEngine(string engine) : ShortcutsFactory(engine);

    public static ShortcutItemRequest WindowsItem(string name = "Notepad") => new()
    {
        Os = ShortcutOs.Windows, Kind = ShortcutKind.Lnk, Action = ShortcutAction.Create, Scope = ShortcutScope.AllUsers,
        Location = ShortcutLocation.Desktop, Name = name, Target = @"C:\Windows\notepad.exe",
    };

    public static ShortcutItemRequest LinuxItem(string name = "Files") => new()
    {
        Os = ShortcutOs.Linux, Kind = ShortcutKind.Desktop, Action = ShortcutAction.Create, Scope = ShortcutScope.AllUsers,
        Location = ShortcutLocation.ApplicationsMenu, Name = name, Target = "/usr/bin/nautilus",
    };

    /// <summary>PNG magic, then <paramref name="seed"/> and zeros up to <paramref name="size"/> bytes.</summary>
    public static byte[] Png(int size = 64, int seed = 0)
    {
        var bytes = new byte[size];
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }.CopyTo(bytes, 0);
        BitConverter.GetBytes(seed).CopyTo(bytes, 8);
        return bytes;
    }

    public static byte[] Ico(int seed = 0)
    {
        var bytes = new byte[64];
        bytes[2] = 1;
        BitConverter.GetBytes(seed).CopyTo(bytes, 8);
        return bytes;
    }

    /// <summary>Sends the request and returns the status and the answer's envelope.</summary>
    public static async Task<(int Status, ApiResponse<T> Body)> SendAsync<T>(HttpClient client, HttpMethod method, string url, object? body = null)
    {
        using var request = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body, body.GetType()) };
        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // A refusal by the authorization policy has no body.
        return ((int)response.StatusCode, text.Length == 0 ? new ApiResponse<T>() : JsonSerializer.Deserialize<ApiResponse<T>>(text, JsonSerializerOptions.Web)!);
    }

    /// <summary>Sends the request and returns the data of a 200 answer; fails the test on any other.</summary>
    public static async Task<T> OkAsync<T>(HttpClient client, HttpMethod method, string url, object? body = null)
    {
        var (status, answer) = await SendAsync<T>(client, method, url, body);
        Assert.True(status == 200, $"{method} {url} answered {status}: {answer.Message}");
        return answer.Data!;
    }

    public async Task<ShortcutPolicyRecord> CreatePolicyAsync(HttpClient client, string? name = null) =>
        await OkAsync<ShortcutPolicyRecord>(client, HttpMethod.Post, "api/shortcuts/policies",
            new ShortcutPolicyRequest { Name = name ?? "Policy " + Guid.NewGuid().ToString("N")[..8] });

    public static Task<ShortcutAssignment> AssignAsync(HttpClient admin, long policyId, ShortcutTargetKind kind, string key) =>
        OkAsync<ShortcutAssignment>(admin, HttpMethod.Post, "api/shortcuts/assignments", new ShortcutAssignmentRequest(policyId, kind, key));

    /// <summary>The agent's "state" message carrying <paramref name="report"/>.</summary>
    public static ModuleMessage State(ShortcutsStateReport report) =>
        new("shortcuts", "state", Guid.NewGuid().ToString(), JsonSerializer.Serialize(report, ShortcutsWire.Json));

    /// <summary>
    /// Calls an MCP tool over <c>/mcp</c> as the client's user; returns the tool's text and whether
    /// it is a tool error.
    /// </summary>
    public static async Task<(string Text, bool IsError)> McpAsync(HttpClient client, string tool, object arguments)
    {
        var result = await McpTests.CallAsync(client, "tools/call", new { name = tool, arguments });
        return (McpTests.Text(result), result.TryGetProperty("isError", out var isError) && isError.GetBoolean());
    }
}
