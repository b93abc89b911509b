/*
 * Integration tests of the BIOS module inside the running server, repeated for each database
 * engine that ObmelorFactory lists. A test agent connects over the agent hub and sends
 * collect.result, apply.result or password.result messages. Signed-in clients of different roles
 * then read and change state over REST, and some tests reach into a service scope for the stores
 * and the filter-field provider. Report builds a well-formed report that BiosMcpTests also uses.
 * Fresh model names keep the tests apart on a shared database. Actions gated by the licence are
 * expected to answer NotLicensed and to send the agent nothing.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Abstractions;
using Obmelor.Module.Bios;
using Obmelor.Shared.DTOs;
using Obmelor.Shared.Enums;
using Obmelor.Tests.Server;

namespace Obmelor.Tests.Bios;

/// <summary>
/// The BIOS module as the server joins it: reports over the agent hub, REST as signed-in users,
/// on each database engine.
/// </summary>
public class BiosServerTests
{
    /// <summary>
    /// Eight hex characters of a GUID make each model name unique, and ReportingAgentAsync reuses
    /// the same characters for the hostname.
    /// </summary>
    private static string NewModel() => "EliteBook " + Guid.NewGuid().ToString("N")[..8];

    /// <summary>A <c>collect.result</c> as an HP agent sends it.</summary>
    internal static ModuleMessage Report(string model, string secureBoot = "Enable", string wakeDelay = "5") =>
        new("bios", "collect.result", Guid.NewGuid().ToString("N"), JsonSerializer.Serialize(new
        {
            status = "Supported", vendor = "HP", manufacturer = "HP", model, biosVersion = "01.02.03",
            settings = new object[]
            {
                new { name = "Secure Boot", value = secureBoot, type = "Enumeration", possibleValues = new[] { "Enable", "Disable" } },
                new { name = "Wake Delay", value = wakeDelay, type = "Integer", possibleValues = Array.Empty<string>(), lowerBound = 0, upperBound = 60 },
                new { name = "Setup Password", value = "", type = "String", possibleValues = Array.Empty<string>(), isRedacted = true, maxLength = 32 },
            },
            passwords = new[] { new { name = "Setup", isSet = true } },
            reason = ""
        }, BiosWire.Json));

    /// <summary>
    /// Unwraps the ApiResponse envelope using the module's JSON options, so enums sent by name can
    /// be read. The test fails when there is no body at all.
    /// </summary>
    private static async Task<T> DataAsync<T>(HttpResponseMessage response)
    {
        var body = await response.Content.ReadFromJsonAsync<ApiResponse<T>>(BiosWire.Json);
        Assert.NotNull(body);
        return body.Data!;
    }

    private static async Task<TestAgent> ReportingAgentAsync(ObmelorFactory factory, string model, string secureBoot = "Enable")
    {
        // model[^8..] is the unique suffix from NewModel, so each reporting agent also gets its
        // own hostname.
        var agent = await factory.ConnectAgentAsync(hostname: "pc-" + model[^8..]);
        await agent.SendAsync(Report(model, secureBoot));
        return agent;
    }

    private static async Task<BiosBaseline> CreateBaselineAsync(HttpClient editor, string model, string secureBoot = "Enable")
    {
        // The pattern is the exact model name, so the baseline reaches only this test's agents.
        // Its two settings match what Report sends by default.
        var response = await editor.PostAsJsonAsync("api/bios/baselines", new BiosBaselineRequest(
            "Std " + model, null, "HP", model, true, new Dictionary<string, string> { ["Secure Boot"] = secureBoot, ["Wake Delay"] = "5" }));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await DataAsync<BiosBaseline>(response);
    }

    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task CollectResult_IsStoredAndServedWithCatalogAndFleet_AndAMalformedReportIsRefused(string engine)
    {
        // Each theory case builds its own server on the given engine and disposes of it when the
        // case ends.
        await using var factory = new ObmelorFactory(engine);
        var model = NewModel();
        await using var agent = await ReportingAgentAsync(factory, model);
        var viewer = await factory.SignInAsync(UserRole.Viewer);

        var view = await DataAsync<BiosAgentView>(await viewer.GetAsync($"api/agents/{agent.Id}/bios-settings"));
        Assert.Equal(BiosAgentStatus.Supported, view.Status);
        Assert.Equal((model, "01.02.03"), (view.State!.Model, view.State.BiosVersion));
        // The names are sorted before comparing, so the order in which the view lists them does
        // not matter here.
        Assert.Equal(["Secure Boot", "Setup Password", "Wake Delay"], view.State.Settings.Select(s => s.Name).Order());
        var secret = view.State.Settings.Single(s => s.Name == "Setup Password");
        Assert.True(secret.IsRedacted);
        // A redacted setting is served without a value, although the report carried an empty
        // string for it.
        Assert.Null(secret.Value);

        // The vendor is sent in lower case and the catalog is still found, so the vendor lookup
        // ignores case.
        var catalog = await DataAsync<List<BiosCatalogEntry>>(await viewer.GetAsync($"api/bios/catalog?vendor=hp&model={Uri.EscapeDataString(model)}"));
        var wake = catalog.Single(e => e.Name == "Wake Delay");
        Assert.Equal((BiosSettingType.Integer, 0L, 60L), (wake.Type, wake.LowerBound, wake.UpperBound));
        var models = await DataAsync<List<BiosModelSummary>>(await viewer.GetAsync("api/bios/catalog/models"));
        // Only this test's agent reported the fresh model, so its count is exactly one. The fleet
        // summary may include agents from other cases, hence the at-least check.
        Assert.Equal(1, models.Single(m => m.Model == model).AgentCount);
        Assert.True((await DataAsync<BiosFleetSummary>(await viewer.GetAsync("api/bios/fleet"))).Supported >= 1);

        // A report that does not parse leaves the stored one in place.
        await agent.SendAsync(new ModuleMessage("bios", "collect.result", "c2", """{"status":"Supported","settings":[{"name":"X","type":"Blob"}]}"""));
        // The unknown setting type Blob makes the report unparsable. An unchanged settings count
        // and CollectedAt show that the stored state was not rewritten.
        var after = await DataAsync<BiosAgentView>(await viewer.GetAsync($"api/agents/{agent.Id}/bios-settings"));
        Assert.Equal(3, after.State!.Settings.Count);
        Assert.Equal(view.State.CollectedAt, after.State.CollectedAt);
    }

    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task AgentWithoutReport_IsNeverReported_AndRefreshIsRefusedByTheLicence(string engine)
    {
        await using var factory = new ObmelorFactory(engine);
        // One agent connects and sends nothing, and the other reports a different operating
        // system.
        await using var agent = await factory.ConnectAgentAsync();
        await using var mac = await factory.ConnectAgentAsync(operatingSystem: "macOS");
        var viewer = await factory.SignInAsync(UserRole.Viewer);

        Assert.Equal(BiosAgentStatus.NeverReported, (await DataAsync<BiosAgentView>(await viewer.GetAsync($"api/agents/{agent.Id}/bios-settings"))).Status);
        var macView = await DataAsync<BiosAgentView>(await viewer.GetAsync($"api/agents/{mac.Id}/bios-settings"));
        // The agent on the other operating system is NotSupported with the fixed reason, although
        // it sent no report.
        Assert.Equal((BiosAgentStatus.NotSupported, BiosAgentViews.WindowsOnlyReason), (macView.Status, macView.Reason));
        // An unknown agent id is a 404, not one of the status values.
        Assert.Equal(HttpStatusCode.NotFound, (await viewer.GetAsync($"api/agents/{Guid.NewGuid()}/bios-settings")).StatusCode);

        // A viewer may ask for a refresh. The call answers 200 and puts the outcome in the body
        // instead of an error status.
        var refresh = await viewer.PostAsync($"api/agents/{agent.Id}/bios-settings/refresh", null);
        Assert.Equal(HttpStatusCode.OK, refresh.StatusCode);
        Assert.Equal(BiosSendOutcome.NotLicensed, await DataAsync<BiosSendOutcome>(refresh));
        // Neither the refresh nor the connect sent a collect past the licence check.
        Assert.DoesNotContain(agent.Received, m => m.ModuleId == "bios");
    }

    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task Baselines_AreCreatedEditedAndDeleted_AndRefusedByTheirRules(string engine)
    {
        await using var factory = new ObmelorFactory(engine);
        var model = NewModel();
        await using var agent = await ReportingAgentAsync(factory, model);
        var editor = await factory.SignInAsync(UserRole.Editor);
        var viewer = await factory.SignInAsync(UserRole.Viewer);

        var created = await CreateBaselineAsync(editor, model);
        // The user name of the editor client is recorded as CreatedBy.
        Assert.Equal("editor", created.CreatedBy);
        var read = await DataAsync<BiosBaseline>(await viewer.GetAsync($"api/bios/baselines/{created.Id}"));
        Assert.Equal((created.Name, created.ModelMatch, created.Settings.Count), (read.Name, read.ModelMatch, read.Settings.Count));

        // A PUT replaces the whole settings map, so the Wake Delay left out of this request is
        // gone afterwards.
        var edited = await editor.PutAsJsonAsync($"api/bios/baselines/{created.Id}", new BiosBaselineRequest(
            created.Name, "Only Secure Boot", "HP", model, true, new Dictionary<string, string> { ["Secure Boot"] = "Disable" }));
        Assert.Equal(HttpStatusCode.OK, edited.StatusCode);
        Assert.Equal(["Secure Boot"], (await DataAsync<BiosBaseline>(edited)).Settings.Keys);

        // A rule of the request: the value is not one the firmware lists.
        var illegal = await editor.PostAsJsonAsync("api/bios/baselines", new BiosBaselineRequest(
            "Other " + model, null, "HP", model, true, new Dictionary<string, string> { ["Wake Delay"] = "61" }));
        // 61 is one past the reported upper bound of 60. A rule failure is a 400 whose only error
        // is the problem constant.
        Assert.Equal(HttpStatusCode.BadRequest, illegal.StatusCode);
        Assert.Equal([BiosBaselineProblems.IllegalValue], (await illegal.Content.ReadFromJsonAsync<ApiResponse<BiosBaseline>>())!.Errors);
        // The rule the service asks of the store: a name already taken, whatever its case.
        var taken = await editor.PostAsJsonAsync("api/bios/baselines", new BiosBaselineRequest(
            created.Name.ToUpperInvariant(), null, "HP", model, true, new Dictionary<string, string> { ["Secure Boot"] = "Enable" }));
        // A taken name is a 409 Conflict, which tells it apart from the 400 returned for a rule
        // failure.
        Assert.Equal(HttpStatusCode.Conflict, taken.StatusCode);
        // Updating an id that does not exist is a 404.
        Assert.Equal(HttpStatusCode.NotFound, (await editor.PutAsJsonAsync($"api/bios/baselines/{Guid.NewGuid()}", new BiosBaselineRequest(
            "Gone", null, "HP", model, true, new Dictionary<string, string> { ["Secure Boot"] = "Enable" }))).StatusCode);
        // Managing baselines is the editor's permission, not the viewer's.
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.DeleteAsync($"api/bios/baselines/{created.Id}")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await editor.DeleteAsync($"api/bios/baselines/{created.Id}")).StatusCode);
        // The second delete of the same id is a 404. After it, the agent has no baseline, so its
        // compliance reads NoBaseline.
        Assert.Equal(HttpStatusCode.NotFound, (await editor.DeleteAsync($"api/bios/baselines/{created.Id}")).StatusCode);
        Assert.Equal(BiosComplianceState.NoBaseline,
            (await DataAsync<BiosAgentCompliance>(await viewer.GetAsync($"api/agents/{agent.Id}/bios-compliance"))).State);
    }

    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task Compliance_MeasuresEachAgentAgainstItsModelsBaseline_AndFeedsTheFilterFields(string engine)
    {
        await using var factory = new ObmelorFactory(engine);
        var model = NewModel();
        // Two agents report the same model, one of them with Secure Boot disabled. The baseline
        // created afterwards wants Enable and Wake Delay 5.
        await using var drifted = await ReportingAgentAsync(factory, model, secureBoot: "Disable");
        await using var compliant = await ReportingAgentAsync(factory, model);
        var baseline = await CreateBaselineAsync(await factory.SignInAsync(UserRole.Editor), model);
        var viewer = await factory.SignInAsync(UserRole.Viewer);

        var agent = await DataAsync<BiosAgentCompliance>(await viewer.GetAsync($"api/agents/{drifted.Id}/bios-compliance"));
        // The drifted agent's compliance names the baseline that reached it.
        Assert.Equal((BiosComplianceState.Drifted, baseline.Id), (agent.State, agent.Baseline!.Id));
        // The rows pair each baseline setting with the agent's current value and that setting's
        // state.
        Assert.Equal([("Secure Boot", "Disable", BiosSettingState.Drifted), ("Wake Delay", "5", BiosSettingState.Compliant)],
            agent.Settings.Select(s => (s.Name, s.Current, s.State)));

        var fleet = await DataAsync<BiosFleetCompliance>(await viewer.GetAsync("api/bios/compliance"));
        var row = fleet.Models.Single(m => m.Model == model);
        // The model row counts one compliant and one drifted agent, and the baseline summary
        // counts the same two agents.
        Assert.Equal((1, 1), (row.Compliant, row.Drifted));
        var summary = (await DataAsync<List<BiosBaselineSummary>>(await viewer.GetAsync("api/bios/baselines"))).Single(s => s.Baseline.Id == baseline.Id);
        Assert.Equal((2, 1, 1), (summary.Agents, summary.Compliant, summary.Drifted));

        await using var scope = factory.Services.CreateAsyncScope();
        // The module's filter-field provider is picked out of all IAgentFilterFieldProvider
        // registrations by its module id.
        var fields = scope.ServiceProvider.GetServices<IAgentFilterFieldProvider>().Single(p => p.ModuleId == "bios");
        Assert.Equal(["ComplianceState", "Compliant", "DriftCount", "BaselineName"], fields.Fields.Select(f => f.Name));
        // GetValuesAsync takes a batch of agent ids and returns values keyed by id, though each
        // lookup here asks for one id. The values are text: the state name, true or false, the
        // drift count as digits, and the baseline name.
        async Task<string?> Value(string field, Guid id) => (await fields.GetValuesAsync(field, [id], default))[id];
        Assert.Equal("Drifted", await Value("ComplianceState", drifted.Id));
        Assert.Equal(("false", "true"), (await Value("Compliant", drifted.Id), await Value("Compliant", compliant.Id)));
        Assert.Equal("1", await Value("DriftCount", drifted.Id));
        Assert.Equal(baseline.Name, await Value("BaselineName", compliant.Id));
    }

    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task RemediationAndPasswordRequests_AnswerNotLicensed_AndSendNothing(string engine)
    {
        await using var factory = new ObmelorFactory(engine);
        var model = NewModel();
        // The agent reports Secure Boot disabled, so the baseline created next gives remediation
        // something to change.
        await using var agent = await ReportingAgentAsync(factory, model, secureBoot: "Disable");
        await CreateBaselineAsync(await factory.SignInAsync(UserRole.Editor), model);
        var operatorClient = await factory.SignInAsync(UserRole.Operator);

        // The remediation request answers 200 and carries NotLicensed in its body.
        var remediate = await operatorClient.PostAsJsonAsync($"api/agents/{agent.Id}/bios-remediate", new BiosRemediateRequest(null));
        Assert.Equal(HttpStatusCode.OK, remediate.StatusCode);
        Assert.Equal(BiosRemediateOutcome.NotLicensed, (await DataAsync<BiosRemediateResult>(remediate)).Outcome);

        var password = await operatorClient.PostAsJsonAsync($"api/agents/{agent.Id}/bios-password",
            new BiosPasswordChangeRequest(BiosPasswordMode.Set, Guid.NewGuid()));
        Assert.Equal(BiosPasswordSendOutcome.NotLicensed, (await DataAsync<BiosPasswordSendResult>(password)).Outcome);
        // Every result of the bulk request is NotLicensed, including the result for an id no agent
        // has. An empty agent list is refused with 400.
        var bulk = await operatorClient.PostAsJsonAsync("api/bios/password",
            new BiosPasswordBulkRequest([agent.Id, Guid.NewGuid()], BiosPasswordMode.Remove, null));
        Assert.All(await DataAsync<List<BiosPasswordSendResult>>(bulk), r => Assert.Equal(BiosPasswordSendOutcome.NotLicensed, r.Outcome));
        Assert.Equal(HttpStatusCode.BadRequest,
            (await operatorClient.PostAsJsonAsync("api/bios/password", new BiosPasswordBulkRequest([], BiosPasswordMode.Remove, null))).StatusCode);

        // Both writes are the operator's: an editor is refused before the licence is asked.
        var editor = await factory.SignInAsync(UserRole.Editor);
        Assert.Equal(HttpStatusCode.Forbidden, (await editor.PostAsJsonAsync($"api/agents/{agent.Id}/bios-remediate", new BiosRemediateRequest(null))).StatusCode);
        // Nothing reached the agent's bios module, and no remediation items or password escrow
        // were stored.
        Assert.DoesNotContain(agent.Received, m => m.ModuleId == "bios");
        Assert.Empty(await DataAsync<List<BiosRemediationItem>>(await operatorClient.GetAsync($"api/agents/{agent.Id}/bios-remediation")));
        Assert.Null(await DataAsync<BiosPasswordEscrow?>(await operatorClient.GetAsync($"api/agents/{agent.Id}/bios-password")));
    }

    [Fact]
    public void AgentPayloads_CarryTheSecretsOnTheWireOnly()
    {
        // FromHpFile wraps the bytes of a password file as a secret. Split returns such a secret
        // as the file part with no plain password, while a plain string splits into the password
        // part alone.
        var (plain, file) = BiosPasswordSecret.Split(BiosPasswordSecret.FromHpFile([1, 2, 3]));
        var apply = new BiosApplyRequest([new BiosApplySetting("Secure Boot", "Enable")], plain, file, "Std");
        var json = JsonDocument.Parse(JsonSerializer.Serialize(apply, BiosWire.Json)).RootElement;

        Assert.Null(plain);
        Assert.Equal("AQID", json.GetProperty("passwordFile").GetString());
        Assert.Equal("Enable", json.GetProperty("settings")[0].GetProperty("value").GetString());
        Assert.Equal(("pw", null), BiosPasswordSecret.Split("pw"));
        // Serializing with BiosWire.Json puts the secret into the agent payload, but the record's
        // ToString is checked not to contain it.
        Assert.DoesNotContain("AQID", apply.ToString());

        // The mode is serialized by name, and both passwords appear under camelCase names, while
        // ToString leaves every secret out.
        var password = new BiosPasswordRequest(BiosPasswordMode.Set, "new-secret", "old-secret");
        json = JsonDocument.Parse(JsonSerializer.Serialize(password, BiosWire.Json)).RootElement;
        Assert.Equal(("Set", "new-secret", "old-secret"),
            (json.GetProperty("mode").GetString(), json.GetProperty("newPassword").GetString(), json.GetProperty("currentPassword").GetString()));
        Assert.DoesNotContain("secret", password.ToString());
    }

    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task ApplyResultAndPasswordResult_UpdateTheirStores(string engine)
    {
        await using var factory = new ObmelorFactory(engine);
        var model = NewModel();
        await using var agent = await ReportingAgentAsync(factory, model, secureBoot: "Disable");
        var credential = Guid.NewGuid();
        // Fills the remediation and escrow stores directly, because the API refuses to start
        // either without a licence.
        await using (var scope = factory.Services.CreateAsyncScope())
        {
            // What a sent remediation and a sent password change leave behind.
            await scope.ServiceProvider.GetRequiredService<IBiosRemediationStore>().StartAsync(agent.Id, "Std",
                [new BiosApplySetting("Secure Boot", "Enable"), new BiosApplySetting("Wake Delay", "9")], "operator", DateTime.Now, default);
            // The escrow is begun with correlation id corr-1, which the password.result below must
            // carry to settle it.
            await scope.ServiceProvider.GetRequiredService<IBiosPasswordEscrowStore>().BeginAsync(agent.Id, BiosPasswordMode.Set,
                credential, "hp-admin", "corr-1", null, DateTime.Now, default);
        }
        var viewer = await factory.SignInAsync(UserRole.Viewer);

        await agent.SendAsync(new ModuleMessage("bios", "apply.result", "a1", """
            {"vendor":"HP","bitLockerSuspended":true,"settings":[
              {"name":"Secure Boot","outcome":"PendingReboot","returnCode":"0"},
              {"name":"Wake Delay","outcome":"Failed","returnCode":"5","message":"Access\u001b denied"}]}
            """));
        var items = await DataAsync<List<BiosRemediationItem>>(await viewer.GetAsync($"api/agents/{agent.Id}/bios-remediation"));
        Assert.Equal([("Secure Boot", BiosRemediationOutcome.PendingReboot), ("Wake Delay", BiosRemediationOutcome.Failed)],
            items.OrderBy(i => i.Name).Select(i => (i.Name, i.Outcome)));
        // Each setting named in the apply result takes its outcome. The control character in the
        // message comes back as a space.
        Assert.Equal("Access  denied", items.Single(i => i.Name == "Wake Delay").Message);

        // The next report showing the desired value verifies the setting that waited for a restart.
        await agent.SendAsync(Report(model, secureBoot: "Enable"));
        items = await DataAsync<List<BiosRemediationItem>>(await viewer.GetAsync($"api/agents/{agent.Id}/bios-remediation"));
        Assert.Equal(BiosRemediationOutcome.Verified, items.Single(i => i.Name == "Secure Boot").Outcome);

        // An answer to another change is ignored; the one to the pending change confirms it.
        await agent.SendAsync(new ModuleMessage("bios", "password.result", "corr-0", """{"vendor":"HP","outcome":"Succeeded"}"""));
        Assert.Equal(BiosEscrowState.Pending, (await DataAsync<BiosPasswordEscrow>(await viewer.GetAsync($"api/agents/{agent.Id}/bios-password"))).State);
        await agent.SendAsync(new ModuleMessage("bios", "password.result", "corr-1", """{"vendor":"HP","outcome":"Succeeded","returnCode":"0","isSetAfter":true}"""));
        var escrow = await DataAsync<BiosPasswordEscrow>(await viewer.GetAsync($"api/agents/{agent.Id}/bios-password"));
        // The confirmed escrow keeps the credential id and name given to BeginAsync, and
        // RequestedBy is expected to read unknown.
        Assert.Equal((BiosEscrowState.Confirmed, credential, "hp-admin", "unknown"),
            (escrow.State, escrow.CredentialId, escrow.CredentialName, escrow.RequestedBy));
    }

    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task PasswordFileUpload_CreatesASecretCredential(string engine)
    {
        await using var factory = new ObmelorFactory(engine);
        var name = "hp-file-" + Guid.NewGuid().ToString("N")[..8];
        // Form builds a new multipart body for each request, holding the name field and a small
        // binary file part.
        MultipartFormDataContent Form() => new()
        {
            { new StringContent(name), "name" },
            { new ByteArrayContent([0x48, 0x50, 0x00, 0x01]), "file", "pwd.bin" }
        };
        var admin = await factory.SignInAsync(UserRole.Admin);

        var response = await admin.PostAsync("api/bios/password-files", Form());
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var credential = await DataAsync<ModuleSecretCredential>(response);
        Assert.Contains(credential, await DataAsync<List<ModuleSecretCredential>>(await admin.GetAsync("api/bios/password-credentials")));
        // The secret is read back through the module host acting as admin.
        var stored = await factory.Services.GetRequiredService<IModuleHost>().GetSecretCredentialValueAsync(credential.Id, "admin");
        // What is stored is the prefixed text form asserted here, not the bytes as uploaded.
        Assert.Equal("hpqpswd-bin:SFAAAQ==", stored);

        // A second upload under the same name is a 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsync("api/bios/password-files", Form())).StatusCode);
        // An operator may remediate but not create credentials.
        var operatorClient = await factory.SignInAsync(UserRole.Operator);
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.PostAsync("api/bios/password-files", Form())).StatusCode);
    }
}
