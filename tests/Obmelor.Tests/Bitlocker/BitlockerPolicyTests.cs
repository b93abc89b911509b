using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Bitlocker;
using Obmelor.Shared.Enums;
using static Obmelor.Tests.Bitlocker.BitlockerTestData;

namespace Obmelor.Tests.Bitlocker;

/// <summary>Policies, assignments and overrides over REST and the store, and the effective policy they make.</summary>
public class BitlockerPolicyTests : IClassFixture<BitlockerFactory>
{
    private readonly BitlockerFactory _factory;

    public BitlockerPolicyTests(BitlockerFactory factory) => _factory = factory;

    [Fact]
    public async Task Policy_CreatedOverRest_IsTheStandInAgentsEffectivePolicy_UntilDeleted()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "bl-rest");
        var operatorClient = await _factory.SignInAsync(UserRole.Operator);
        var viewer = await _factory.SignInAsync(UserRole.Viewer);
        var body = new { name = "Laptops rest", encryptionMethod = "XtsAes256", osProtector = "Tpm" };
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.PostAsJsonAsync("/api/bitlocker/policies", body)).StatusCode);

        var policy = await DataAsync(await operatorClient.PostAsJsonAsync("/api/bitlocker/policies", body));
        var id = policy.GetProperty("id").GetInt64();
        var assigned = await operatorClient.PostAsJsonAsync("/api/bitlocker/assignments",
            new { policyId = id, targetKind = "Agent", targetKey = agent.Id.ToString() });
        Assert.Equal(HttpStatusCode.OK, assigned.StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await operatorClient.PutAsJsonAsync($"/api/bitlocker/policies/{id}",
            body with { name = "Laptops REST" })).StatusCode);
        var effective = await DataAsync(await viewer.GetAsync($"/api/bitlocker/agents/{agent.Id}/effective-policy"));
        Assert.Equal(("Encrypt", "Assignment", "Laptops REST"), (effective.GetProperty("mode").GetString(),
            effective.GetProperty("source").GetString(), effective.GetProperty("policy").GetProperty("name").GetString()));

        Assert.Equal(HttpStatusCode.OK, (await operatorClient.DeleteAsync($"/api/bitlocker/policies/{id}")).StatusCode);
        var assignments = await DataAsync(await viewer.GetAsync("/api/bitlocker/assignments"));
        Assert.DoesNotContain(assignments.EnumerateArray(), a => a.GetProperty("policyId").GetInt64() == id);
    }

    [Fact]
    public async Task Refusals_OnePerRule()
    {
        var client = await _factory.SignInAsync(UserRole.Operator);
        async Task<HttpStatusCode> Policy(object body) => (await client.PostAsJsonAsync("/api/bitlocker/policies", body)).StatusCode;

        Assert.Equal(HttpStatusCode.OK, await Policy(new { name = "Desktops", encryptionMethod = "XtsAes128", osProtector = "Tpm" }));
        Assert.Equal(HttpStatusCode.BadRequest, await Policy(new { name = " ", encryptionMethod = "XtsAes128", osProtector = "Tpm" }));
        Assert.Equal(HttpStatusCode.BadRequest, await Policy(new { name = new string('n', 101), encryptionMethod = "XtsAes128", osProtector = "Tpm" }));
        Assert.Equal(HttpStatusCode.BadRequest, await Policy(new { name = "Long", description = new string('d', 501), encryptionMethod = "XtsAes128", osProtector = "Tpm" }));
        Assert.Equal(HttpStatusCode.BadRequest, await Policy(new { name = "Numbers", encryptionMethod = 1, osProtector = "Tpm" }));
        // Uniqueness is trimmed and case-insensitive, which the unique index alone is not.
        Assert.Equal(HttpStatusCode.Conflict, await Policy(new { name = " desktops ", encryptionMethod = "XtsAes128", osProtector = "Tpm" }));

        var store = _factory.Services.GetRequiredService<IBitlockerPolicyStore>();
        var id = (await store.GetPoliciesAsync()).Single(p => p.Name == "Desktops").Id;
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/bitlocker/assignments",
            new { policyId = id, targetKind = "Tag", targetKey = new string('t', 201) })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/bitlocker/assignments",
            new { policyId = 999999, targetKind = "Tag", targetKey = "lab" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync("/api/bitlocker/assignments/order",
            new { assignmentIds = Enumerable.Range(1, 501) })).StatusCode);
    }

    [Fact]
    public async Task EffectivePolicy_LowestPriorityWins_ReorderFlipsIt_AndTheOverrideDecidesTheMode()
    {
        await using var agent = await _factory.ConnectAgentAsync(hostname: "bl-prio", tags: ["lab"]);
        var store = _factory.Services.GetRequiredService<IBitlockerPolicyStore>();
        var resolver = _factory.Services.CreateScope().ServiceProvider.GetRequiredService<IBitlockerPolicyResolver>();
        var lab = await store.CreatePolicyAsync(new BitlockerPolicyRequest("Lab prio", null, BitlockerEncryptionMethod.XtsAes128, BitlockerOsProtector.Tpm), "t");
        var own = await store.CreatePolicyAsync(new BitlockerPolicyRequest("Own prio", null, BitlockerEncryptionMethod.XtsAes256, BitlockerOsProtector.Tpm), "t");
        var first = (await store.AddAssignmentAsync(new BitlockerAssignmentRequest(lab.Id, BitlockerTargetKind.Tag, "lab"), "t"))!;
        var second = (await store.AddAssignmentAsync(new BitlockerAssignmentRequest(own.Id, BitlockerTargetKind.Agent, agent.Id.ToString()), "t"))!;

        Assert.Equal("Lab prio", (await resolver.ResolveAsync(agent.Id)).Policy!.Name);
        Assert.True(await store.ReorderAsync(new BitlockerReorderRequest([second.Id, first.Id]), "t"));
        var effective = await resolver.ResolveAsync(agent.Id);
        Assert.Equal(("Own prio", second.Id), (effective.Policy!.Name, effective.MatchedAssignment!.Id));

        await store.SetOverrideAsync(agent.Id, BitlockerOverrideMode.Decrypt, "lab wipe", "t");
        Assert.Equal((BitlockerEffectiveMode.Decrypt, BitlockerPolicySource.Override), ((await resolver.ResolveAsync(agent.Id)).Mode, (await resolver.ResolveAsync(agent.Id)).Source));
        await store.SetOverrideAsync(agent.Id, BitlockerOverrideMode.Off, null, "t");
        Assert.Equal(BitlockerEffectiveMode.None, (await resolver.ResolveAsync(agent.Id)).Mode);
        Assert.True(await store.ClearOverrideAsync(agent.Id, "t"));
        Assert.Equal(BitlockerPolicySource.NotApplicable, (await resolver.ResolveAsync(Guid.NewGuid())).Source);

        await store.DeleteAssignmentAsync(first.Id, "t");
        await store.DeleteAssignmentAsync(second.Id, "t");
    }
}
