/*
 * Runs the FileVault module through the live server. Test agents send filevault messages over the
 * hub, and the results are checked through REST, the module database, the audit log, MCP tools and
 * rendered pages. Most tests share one SqliteFactory server and each uses its own hostname; the
 * first test builds a factory per engine. EscrowAsync is the common setup. It sends a key and
 * waits for the matching escrow-ack by correlation id, so the key is stored before later steps
 * read it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Module.Bitlocker;
using Obmelor.Module.Restart;
using Obmelor.Server.Services;
using Obmelor.Shared.Enums;
using Obmelor.Tests.Mcp;
using Obmelor.Tests.Server;

namespace Obmelor.Tests.FileVault;

/// <summary>The FileVault module through the running server: hub messages, REST and audit.</summary>
public class FileVaultTests : IClassFixture<FileVaultTests.SqliteFactory>
{
    /// <summary>
    /// Empty subclass that gives this class its own fixture type.
    /// </summary>
    public sealed class SqliteFactory : ObmelorFactory;

    /// <summary>
    /// Recovery key in the accepted shape; its lower-case form or the key with a trailing newline
    /// is refused.
    /// </summary>
    internal const string Key = "ABCD-1234-EFGH-5678-IJKL-9012";

    private readonly ObmelorFactory _factory;

    public FileVaultTests(SqliteFactory factory) => _factory = factory;

    /// <summary>
    /// Without a given correlation id a new Guid is used; tests pass one when the server treats the
    /// id specially.
    /// </summary>
    internal static ModuleMessage Message(string type, object payload, string? correlationId = null) =>
        new("filevault", type, correlationId ?? Guid.NewGuid().ToString(), JsonSerializer.Serialize(payload));

    /// <summary>Sends a <c>filevault/escrow</c> and returns the <c>stored</c> of its ack.</summary>
    internal static async Task<bool> EscrowAsync(TestAgent agent, string key)
    {
        var escrow = Message("escrow", new { recoveryKey = key });
        await agent.SendAsync(escrow);
        // Matching on the correlation id keeps acks of other escrows from being taken for this
        // one.
        var ack = await agent.WaitForMessageAsync(m => m.Type == "escrow-ack" && m.CorrelationId == escrow.CorrelationId);
        // The ack's "stored" is false when the key was refused.
        return JsonDocument.Parse(ack.JsonPayload).RootElement.GetProperty("stored").GetBoolean();
    }

    /// <summary>
    /// A viewer is enough to read the escrow state; the result is the response's "data".
    /// </summary>
    private static async Task<JsonElement> EscrowInfoAsync(ObmelorFactory factory, Guid agentId)
    {
        using var viewer = await factory.SignInAsync(UserRole.Viewer);
        var body = await viewer.GetFromJsonAsync<JsonElement>($"api/filevault/agents/{agentId}/escrow");
        return body.GetProperty("data");
    }

    /// <summary>
    /// Audit events are filtered to one agent and one event type.
    /// </summary>
    private Task<IEnumerable<AuditEvent>> AuditAsync(Guid agentId, string eventType) =>
        _factory.Services.GetRequiredService<IAuditProvider>().QueryAsync(new AuditQueryFilter { AgentId = agentId, EventType = eventType });

    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task Escrow_IsStoredEncrypted_Acked_AndShown_WhileAMalformedKeyIsRefused(string engine)
    {
        await using var factory = new ObmelorFactory(engine);
        await using var mac = await factory.ConnectAgentAsync(hostname: "mac-escrow", operatingSystem: "MacOs");

        Assert.True(await EscrowAsync(mac, Key));
        var db = factory.Services.GetRequiredService<IModuleDb>();
        // Exactly one row holds the key, and its stored text differs from the key, yet
        // UnprotectSecretAsync turns it back into the key.
        var stored = Assert.Single(await db.QueryAsync<string>(
            "SELECT EncryptedRecoveryKey FROM Mod_filevault_RecoveryKeys WHERE AgentId = @AgentId", new { AgentId = mac.Id.ToString() }));
        Assert.NotEqual(Key, stored);
        Assert.Equal(Key, await factory.Services.GetRequiredService<IModuleHost>().UnprotectSecretAsync(stored));

        // Lower case and a trailing newline are not the key's shape; the stored key stays.
        Assert.False(await EscrowAsync(mac, Key.ToLowerInvariant()));
        Assert.False(await EscrowAsync(mac, Key + "\n"));
        // After both refusals the row still holds the same ciphertext.
        Assert.Equal([stored], await db.QueryAsync<string>(
            "SELECT EncryptedRecoveryKey FROM Mod_filevault_RecoveryKeys WHERE AgentId = @AgentId", new { AgentId = mac.Id.ToString() }));

        var info = await EscrowInfoAsync(factory, mac.Id);
        Assert.True(info.GetProperty("hasKey").GetBoolean());
        Assert.NotEqual(JsonValueKind.Null, info.GetProperty("escrowedAt").ValueKind);
        // The escrow info reports that a key exists and when it was escrowed, but the key never
        // appears in its JSON.
        Assert.DoesNotContain(Key, info.GetRawText());
    }

    [Fact]
    public async Task EscrowOfAnUnknownAgent_ReadsAsNotEscrowed()
    {
        // An unknown agent reads as hasKey false rather than as an error.
        var info = await EscrowInfoAsync(_factory, Guid.NewGuid());

        Assert.False(info.GetProperty("hasKey").GetBoolean());
    }

    [Fact]
    public async Task RotateResultAndHandlerErrors_AreRecorded_ButNotErrorsAnsweringThePendingProbe()
    {
        await using var mac = await _factory.ConnectAgentAsync(hostname: "mac-errors", operatingSystem: "MacOs");

        // An error.unsupported whose correlation id starts with "pending-" answers the connect
        // probe and is not recorded as an error.
        await mac.SendAsync(Message("error.unsupported", new { }, "pending-" + Guid.NewGuid()));
        Assert.Equal(JsonValueKind.Null, (await EscrowInfoAsync(_factory, mac.Id)).GetProperty("lastError").ValueKind);

        // The newline in the error becomes a space: "wrong\npassword" is shown as "wrong
        // password".
        await mac.SendAsync(Message("rotate-result", new { error = "wrong\npassword" }));
        Assert.Equal("wrong password", (await EscrowInfoAsync(_factory, mac.Id)).GetProperty("lastError").GetString());

        await mac.SendAsync(Message("error.handler", new { error = "handler crashed" }));
        Assert.Equal("handler crashed", (await EscrowInfoAsync(_factory, mac.Id)).GetProperty("lastError").GetString());
        // Without the pending prefix, error.unsupported is recorded with the module's own text.
        await mac.SendAsync(Message("error.unsupported", new { }));
        Assert.StartsWith("This agent does not support FileVault escrow", (await EscrowInfoAsync(_factory, mac.Id)).GetProperty("lastError").GetString());

        // Three failures are audited: rotate-result, error.handler and the second
        // error.unsupported, but not the pending answer.
        Assert.Equal(3, (await AuditAsync(mac.Id, "filevault.key-rotation-failed")).Count());
        // A later escrow clears the error.
        Assert.True(await EscrowAsync(mac, Key));
        Assert.Equal(JsonValueKind.Null, (await EscrowInfoAsync(_factory, mac.Id)).GetProperty("lastError").ValueKind);
    }

    [Fact]
    public async Task Connect_SendsThePendingRequest()
    {
        await using var mac = await _factory.ConnectAgentAsync(hostname: "mac-connect", operatingSystem: "MacOs");

        // On connect the server sends a pending-request with a "pending-" correlation id and an
        // empty JSON object.
        var request = await mac.WaitForMessageAsync(m => m.ModuleId == "filevault" && m.Type == "pending-request");

        Assert.StartsWith("pending-", request.CorrelationId);
        Assert.Equal("{}", request.JsonPayload);
    }

    [Fact]
    public async Task Rotate_AnswersByPermission_Credentials_AndAgentState()
    {
        await using var mac = await _factory.ConnectAgentAsync(hostname: "mac-rotate", operatingSystem: "MacOs");
        using var viewer = await _factory.SignInAsync(UserRole.Viewer);
        using var operatorClient = await _factory.SignInAsync(UserRole.Operator);
        string url = $"api/filevault/agents/{mac.Id}/rotate";

        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsJsonAsync(url, new { })).StatusCode);
        // No key escrowed and none given: nothing to authenticate the rotation with.
        Assert.Equal(HttpStatusCode.BadRequest, (await operatorClient.PostAsJsonAsync(url, new { })).StatusCode);
        // A given secret to an agent that is not connected is not delivered.
        Assert.Equal(HttpStatusCode.Conflict,
            (await operatorClient.PostAsJsonAsync($"api/filevault/agents/{Guid.NewGuid()}/rotate", new { secret = Key })).StatusCode);

        // With a key escrowed the rotation is authenticated, but nothing is sent while the licence is refused.
        Assert.True(await EscrowAsync(mac, Key));
        // The secret is empty, so the escrowed key is what authenticates the rotation.
        var response = await operatorClient.PostAsJsonAsync(url, new { username = "admin", secret = "" });

        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        // The tab's text for this outcome is REST's, which names the licence too.
        Assert.Equal((await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString(),
            _factory.Services.GetRequiredService<ILocalizationService>()["FileVault.Rotate.SendFailed"]);
        // No rotate message reached the agent.
        Assert.DoesNotContain(mac.Received, m => m.ModuleId == "filevault" && m.Type == "rotate");
        var audited = await AuditAsync(mac.Id, "filevault.key-rotation-requested");
        // The send failure is audited without the key in its description, and the earlier 400 is
        // audited as NothingToRotateWith.
        Assert.Contains(audited, e => !e.Success && e.Username == "operator" && e.ErrorMessage == "SendFailed" && !e.Description!.Contains(Key));
        Assert.Contains(audited, e => !e.Success && e.ErrorMessage == "NothingToRotateWith");
    }

    [Fact]
    public async Task Reveal_NeedsThePermissionAndAReason_AndIsAuditedWithTheReason()
    {
        await using var mac = await _factory.ConnectAgentAsync(hostname: "mac-reveal", operatingSystem: "MacOs");
        Assert.True(await EscrowAsync(mac, Key));
        using var operatorClient = await _factory.SignInAsync(UserRole.Operator);
        using var admin = await _factory.SignInAsync(UserRole.Admin);
        string url = $"api/filevault/agents/{mac.Id}/reveal";

        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.PostAsJsonAsync(url, new { reason = "TCK-1" })).StatusCode);
        // A reason that trims to one character is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync(url, new { reason = " \n x " })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound,
            (await admin.PostAsJsonAsync($"api/filevault/agents/{Guid.NewGuid()}/reveal", new { reason = "TCK-1" })).StatusCode);

        // The reason's newline becomes a space in the audit, giving "TCK-1 locked out".
        var response = await admin.PostAsJsonAsync(url, new { reason = "TCK-1\nlocked out" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(Key, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetString());
        // The reveal response carries Cache-Control no-store.
        Assert.True(response.Headers.CacheControl!.NoStore);
        var revealed = Assert.Single(await AuditAsync(mac.Id, "filevault.key-revealed"));
        Assert.Equal("admin", revealed.Username);
        Assert.EndsWith("Reason: TCK-1 locked out", revealed.Description);
        // Only the short reason is audited as a reveal failure; the operator's 403 adds no
        // key-reveal-failed event for this agent.
        Assert.Equal(["ReasonRequired"], (await AuditAsync(mac.Id, "filevault.key-reveal-failed")).Select(e => e.ErrorMessage));
    }

    [Fact]
    public async Task RevealTool_OverMcp_WantsTheHostnameAsConfirm_AndTheRevealPermission()
    {
        await using var mac = await _factory.ConnectAgentAsync(hostname: "mac-mcp", operatingSystem: "MacOs");
        Assert.True(await EscrowAsync(mac, Key));
        using var operatorClient = await _factory.SignInAsync(UserRole.Operator);
        using var admin = await _factory.SignInAsync(UserRole.Admin);
        // Builds the tool call, varying only the confirm argument.
        object Call(string confirm) => new { name = "filevault_reveal_recovery_key", arguments = new { agentId = mac.Id, reason = "TCK-7", confirm } };

        var refused = await McpTests.CallAsync(operatorClient, "tools/call", Call("mac-mcp"));
        Assert.True(refused.GetProperty("isError").GetBoolean());
        // The FileVault tool checks the bitlocker.reveal permission, so the operator is refused.
        Assert.Contains("bitlocker.reveal", McpTests.Text(refused));
        // Confirming with the agent id instead of its hostname is refused, and no reveal is
        // audited.
        var unconfirmed = await McpTests.CallAsync(admin, "tools/call", Call(mac.Id.ToString()));
        Assert.True(unconfirmed.GetProperty("isError").GetBoolean());
        Assert.Empty(await AuditAsync(mac.Id, "filevault.key-revealed"));

        var result = await McpTests.CallAsync(admin, "tools/call", Call("mac-mcp"));

        // The tool's text is the assertion message, so a failure shows what the tool returned.
        Assert.False(result.TryGetProperty("isError", out var isError) && isError.GetBoolean(), McpTests.Text(result));
        Assert.Equal(Key, JsonDocument.Parse(McpTests.Text(result)).RootElement.GetProperty("recoveryKey").GetString());
        Assert.Contains("TCK-7", Assert.Single(await AuditAsync(mac.Id, "filevault.key-revealed")).Description);
    }

    [Fact]
    public async Task Tab_ShowsTheEscrowState_AndOffersRotateAndReveal_OnlyByPermission()
    {
        await using var mac = await _factory.ConnectAgentAsync(hostname: "mac-tab", operatingSystem: "MacOs");
        Assert.True(await EscrowAsync(mac, Key));
        using var viewer = await _factory.SignInAsync(UserRole.Viewer);
        using var admin = await _factory.SignInAsync(UserRole.Admin);
        string url = $"/agents/{mac.Id}?tab=filevault";

        // An admin gets the escrow state together with rotate and reveal controls, but never the
        // key itself.
        var page = await admin.GetStringAsync(url);

        Assert.Contains("data-testid=\"filevault-agent-tab\"", page);
        Assert.Contains("Personal recovery key escrowed", page);
        Assert.Contains("data-testid=\"filevault-rotate\"", page);
        Assert.Contains("data-testid=\"filevault-reveal-reason\"", page);
        Assert.DoesNotContain(Key, page);
        // A viewer sees the tab without the rotate or reveal controls.
        var viewed = await viewer.GetStringAsync(url);
        Assert.Contains("data-testid=\"filevault-agent-tab\"", viewed);
        Assert.DoesNotContain("filevault-rotate", viewed);
        Assert.DoesNotContain("filevault-reveal", viewed);
    }

    [Fact]
    public async Task RestartUnlockKeys_FindTheStoredKey_OnlyBehindTheLicenceCheck()
    {
        await using var mac = await _factory.ConnectAgentAsync(hostname: "mac-restart", operatingSystem: "MacOs");
        Assert.True(await EscrowAsync(mac, Key));
        using var scope = _factory.Services.CreateScope();

        // The row Restart reads is there; FileVault is not licensed, so Restart offers no key.
        Assert.NotNull(await scope.ServiceProvider.GetRequiredService<IFileVaultKeyStore>().GetEncryptedKeyAsync(mac.Id, default));
        // Although the row exists, ReadAsync gives no key and no second value, only the reason
        // "NoEscrowedKey".
        Assert.Equal((null, null, "NoEscrowedKey"), await scope.ServiceProvider.GetRequiredService<IRestartUnlockKeys>().ReadAsync(mac.Id, default));
    }
}
