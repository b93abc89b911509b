/*
 * Drives the shortcuts module's admin side through its HTTP API, and through IShortcutsService or
 * IShortcutsPolicyStore from a new scope where a flag must be set directly or many rows written
 * fast. Most tests share one ShortcutsFactory fixture and its database, so each creates its own
 * policies and asserts only on what it made; the engine theory builds a fresh factory per engine
 * instead. The two private helpers post icons as multipart form data and return the status code
 * together with the parsed ApiResponse, whose Message carries the refusal text.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Obmelor.Module.Shortcuts;
using Obmelor.Shared.DTOs;
using Obmelor.Shared.Shortcuts;
using Obmelor.Tests.Server;
using static Obmelor.Tests.Shortcuts.ShortcutsFactory;

namespace Obmelor.Tests.Shortcuts;

public class ShortcutsAdminTests : IClassFixture<ShortcutsFactory>
{
    private readonly ShortcutsFactory _factory;

    public ShortcutsAdminTests(ShortcutsFactory factory) => _factory = factory;

    [Fact]
    public async Task Settings_SavedByAManager_LeaseOutOfRangeAndViewerRefused()
    {
        var admin = await _factory.SignInAsync("admin");
        // Saves only the lease (enforcement left null) and expects the answer to echo 30, then the
        // GET to return an equal record.
        var saved = await OkAsync<ShortcutsSettings>(admin, HttpMethod.Put, "api/shortcuts/settings", new ShortcutsSettingsRequest(null, 30));
        Assert.Equal(30, saved.LeaseDays);
        Assert.Equal(saved, await OkAsync<ShortcutsSettings>(admin, HttpMethod.Get, "api/shortcuts/settings"));

        // A lease of 0 is below the accepted 1 to 365 range and is refused with 400 and that text.
        var (status, answer) = await SendAsync<ShortcutsSettings>(admin, HttpMethod.Put, "api/shortcuts/settings", new ShortcutsSettingsRequest(null, 0));
        Assert.Equal((400, "The lease must be 1 to 365 days."), (status, answer.Message));

        var viewer = await _factory.SignInAsync("viewer");
        // A lease change alone is filed with the settings' one event type, as a lease change.
        Assert.Contains("Shortcut lease changed from 14 to 30 days.", await viewer.GetStringAsync("/audit?type=shortcuts.enforcement-toggled"));
        // The viewer may read the audit page, yet a settings change from it is refused with 403.
        Assert.Equal(403, (await SendAsync<ShortcutsSettings>(viewer, HttpMethod.Put, "api/shortcuts/settings", new ShortcutsSettingsRequest(true, null))).Status);
    }

    [Theory]
    [MemberData(nameof(ObmelorFactory.Engines), MemberType = typeof(ObmelorFactory))]
    public async Task PolicyAndItem_CreateEditDelete_BumpTheRevision(string engine)
    {
        // A fresh factory per engine, so revisions and ordinals start from their first values
        // here.
        await using var factory = new ShortcutsFactory.OnEngine(engine);
        var admin = await factory.SignInAsync("admin");
        var policy = await factory.CreatePolicyAsync(admin, "Desktop apps");
        Assert.Equal(1, policy.Revision);
        // Policy names are compared without regard to case: a differently cased duplicate gets
        // 409.
        Assert.Equal(409, (await SendAsync<ShortcutPolicyRecord>(admin, HttpMethod.Post, "api/shortcuts/policies", new ShortcutPolicyRequest { Name = "desktop APPS" })).Status);

        var icon = await UploadAsync(admin, Ico(), "app.ico");
        Assert.Equal(ShortcutIconFormat.Ico, icon.Format);
        // The upper-case hash, the slashes around the subfolder and the lower-case hotkey are all
        // sent as written, to show how the server normalises them.
        var item = await OkAsync<ShortcutItemRecord>(admin, HttpMethod.Post, $"api/shortcuts/policies/{policy.Id}/items",
            WindowsItem() with { IconSha256 = icon.Sha256.ToUpperInvariant(), SubFolder = @"\Tools/", Hotkey = "ctrl+alt+n" });
        // The stored hash equals the one the upload returned, the subfolder loses its slashes to
        // become Tools, and the first item of the policy gets ordinal 1.
        Assert.Equal((icon.Sha256, "Tools", 1), (item.IconSha256, item.SubFolder, item.Ordinal));

        var edited = await OkAsync<ShortcutItemRecord>(admin, HttpMethod.Put, $"api/shortcuts/policies/{policy.Id}/items/{item.Id}",
            ShortcutItemRequest.From(item) with { Name = "Editor", Enabled = false });
        Assert.Equal(("Editor", false), (edited.Name, edited.Enabled));
        var renamed = await OkAsync<ShortcutPolicyRecord>(admin, HttpMethod.Put, $"api/shortcuts/policies/{policy.Id}",
            new ShortcutPolicyRequest { Name = "Desktop apps", Description = "All desks" });
        // Revision 4 is three bumps after the creation value of 1: item added, item edited, policy
        // edited.
        Assert.Equal((4, "All desks", "Editor"), (renamed.Revision, renamed.Description, renamed.Items.Single().Name));

        Assert.True(await OkAsync<bool>(admin, HttpMethod.Delete, $"api/shortcuts/policies/{policy.Id}/items/{item.Id}"));
        // Deleting the same item again answers 404; likewise the deleted policy can no longer be
        // edited.
        Assert.Equal(404, (await SendAsync<bool>(admin, HttpMethod.Delete, $"api/shortcuts/policies/{policy.Id}/items/{item.Id}")).Status);
        Assert.True(await OkAsync<bool>(admin, HttpMethod.Delete, $"api/shortcuts/policies/{policy.Id}"));
        Assert.Equal(404, (await SendAsync<ShortcutPolicyRecord>(admin, HttpMethod.Put, $"api/shortcuts/policies/{policy.Id}", new ShortcutPolicyRequest { Name = "x" })).Status);
    }

    [Fact]
    public async Task FullPathItem_WithoutThePermission_IsRefusedToCreateAndDelete()
    {
        var admin = await _factory.SignInAsync("admin");
        var policy = await _factory.CreatePolicyAsync(admin);
        // mayFullPath is passed straight to the service, so both values can be tried with one
        // user.
        var request = WindowsItem() with { Location = ShortcutLocation.FullPath, FullPath = @"C:\Tools\Notepad.lnk" };
        using var scope = _factory.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IShortcutsService>();

        await Assert.ThrowsAsync<ShortcutsForbiddenException>(() => service.CreateItemAsync(policy.Id, request, "admin", mayFullPath: false, default));
        var item = await service.CreateItemAsync(policy.Id, request, "admin", mayFullPath: true, default);
        // Deleting the whole policy is refused without the flag too while it holds a full-path
        // item, not only deleting that item.
        await Assert.ThrowsAsync<ShortcutsForbiddenException>(() => service.DeletePolicyAsync(policy.Id, "admin", mayFullPath: false, default));
        Assert.True(await service.DeleteItemAsync(policy.Id, item!.Id, "admin", mayFullPath: true, default));
    }

    /// <summary>
    /// First case: the same keys in another order and case still clash, so hotkeys are compared
    /// after normalising. Second case: modifiers with no key are malformed.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Alt+K", "alt+ctrl+k", "The hotkey Ctrl+Alt+K is already used by another item of this policy.")]
    [InlineData("Ctrl+Alt+K", "Ctrl+Alt", "A hotkey is for a Windows .lnk only, written as modifiers and one key, e.g. Ctrl+Alt+K.")]
    public async Task Hotkey_ClashingOrMalformed_IsRefused(string first, string second, string problem)
    {
        var admin = await _factory.SignInAsync("admin");
        var policy = await _factory.CreatePolicyAsync(admin);
        await OkAsync<ShortcutItemRecord>(admin, HttpMethod.Post, $"api/shortcuts/policies/{policy.Id}/items", WindowsItem("One") with { Hotkey = first });

        var (status, answer) = await SendAsync<ShortcutItemRecord>(admin, HttpMethod.Post, $"api/shortcuts/policies/{policy.Id}/items",
            WindowsItem("Two") with { Hotkey = second });
        Assert.Equal((400, problem), (status, answer.Message));
    }

    /// <summary>
    /// A PNG is refused for a Windows item and accepted for a Linux one.
    /// </summary>
    [Theory]
    [InlineData(ShortcutOs.Windows, "A Windows shortcut icon must be an .ico (IconLocation does not take PNG).")]
    [InlineData(ShortcutOs.Linux, null)]
    public async Task Icon_MustHaveTheFormatOfTheItemsOs(ShortcutOs os, string? problem)
    {
        var admin = await _factory.SignInAsync("admin");
        var policy = await _factory.CreatePolicyAsync(admin);
        var png = await UploadAsync(admin, Png(seed: 7), "icon.png");
        var item = (os == ShortcutOs.Windows ? WindowsItem() : LinuxItem()) with { IconSha256 = png.Sha256 };

        var (status, answer) = await SendAsync<ShortcutItemRecord>(admin, HttpMethod.Post, $"api/shortcuts/policies/{policy.Id}/items", item);
        // A null problem means success: status 200, and the message is then not compared.
        Assert.Equal(problem is null ? 200 : 400, status);
        Assert.Equal(problem, problem is null ? null : answer.Message);
    }

    [Fact]
    public async Task ItemCount_StopsAt200PerPolicy()
    {
        var admin = await _factory.SignInAsync("admin");
        var policy = await _factory.CreatePolicyAsync(admin);
        using var scope = _factory.Services.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<IShortcutsPolicyStore>();
        // The 200 items are written straight to the store to skip as many HTTP round trips; the
        // 201st, sent through the API, is refused.
        for (int i = 0; i < 200; i++)
            await store.CreateItemAsync(policy.Id, WindowsItem($"Item {i}"), "admin", DateTime.Now, default);

        var (status, answer) = await SendAsync<ShortcutItemRecord>(admin, HttpMethod.Post, $"api/shortcuts/policies/{policy.Id}/items", WindowsItem("One more"));
        Assert.Equal((400, "A policy holds at most 200 items."), (status, answer.Message));
    }

    [Fact]
    public async Task IconBytes_CappedPerIconAndPerPolicy()
    {
        var admin = await _factory.SignInAsync("admin");
        var policy = await _factory.CreatePolicyAsync(admin);
        using var scope = _factory.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IShortcutsService>();

        // One byte over MaxIconBytes is refused at upload, before any policy is involved.
        var tooBig = await Assert.ThrowsAsync<ArgumentException>(() => service.UploadIconAsync(Png(ShortcutsService.MaxIconBytes + 1), "big.png", "admin", default));
        Assert.StartsWith("An icon may be at most 256 KB.", tooBig.Message);

        // Eight icons at the single-icon cap fill the policy's 2 MB exactly; a ninth is refused.
        for (int i = 0; i < 9; i++)
        {
            // A distinct seed per icon gives distinct bytes, so each upload is a separate icon
            // that counts towards the policy's total.
            var icon = await service.UploadIconAsync(Png(ShortcutsService.MaxIconBytes, seed: 100 + i), $"{i}.png", "admin", default);
            // The task is kept and awaited one of two ways: the first eight succeed, giving 8 ×
            // 256 KB = 2 MB, and the ninth would reach 2.25 MB and throws ArgumentException.
            var create = service.CreateItemAsync(policy.Id, LinuxItem($"App {i}") with { IconSha256 = icon.Sha256 }, "admin", false, default);
            if (i < 8)
                Assert.NotNull(await create);
            else
                Assert.StartsWith("A policy may carry at most 2 MB of icons.", (await Assert.ThrowsAsync<ArgumentException>(() => create)).Message);
        }
    }

    [Fact]
    public async Task IconUpload_RefusesActiveSvg_StoresSafeSvgOnce()
    {
        var admin = await _factory.SignInAsync("admin");
        // A script element is refused with this message; the next upload shows an on-event
        // attribute is refused as well.
        var (status, answer) = await UploadRawAsync(admin, "<svg xmlns=\"http://www.w3.org/2000/svg\"><script>alert(1)</script></svg>"u8.ToArray());
        Assert.Equal((400, "An SVG icon may not contain scripts, foreignObject or external links."), (status, answer.Message));
        Assert.Equal(400, (await UploadRawAsync(admin, "<svg xmlns=\"http://www.w3.org/2000/svg\"><rect onload=\"x()\"/></svg>"u8.ToArray())).Status);

        var safe = "<svg xmlns=\"http://www.w3.org/2000/svg\"><rect width=\"4\" height=\"4\"/></svg>"u8.ToArray();
        var first = await UploadAsync(admin, safe, "icon.svg");
        Assert.Equal(ShortcutIconFormat.Svg, first.Format);
        // The same bytes under another file name return an equal info record, so an icon is
        // identified by its content.
        Assert.Equal(first, await UploadAsync(admin, safe, "again.svg"));
    }

    [Fact]
    public async Task Assignments_CanonicalAgentKey_UnknownCollection_Reorder_Delete()
    {
        var admin = await _factory.SignInAsync("admin");
        var a = await _factory.CreatePolicyAsync(admin);
        var b = await _factory.CreatePolicyAsync(admin);
        var agentId = Guid.NewGuid();

        // The agent id is sent in upper case and comes back in the lower-case form Guid.ToString
        // gives.
        var toAgent = await OkAsync<ShortcutAssignment>(admin, HttpMethod.Post, "api/shortcuts/assignments",
            new ShortcutAssignmentRequest(a.Id, ShortcutTargetKind.Agent, agentId.ToString().ToUpperInvariant()));
        Assert.Equal(agentId.ToString(), toAgent.TargetKey);
        var (status, answer) = await SendAsync<ShortcutAssignment>(admin, HttpMethod.Post, "api/shortcuts/assignments",
            new ShortcutAssignmentRequest(b.Id, ShortcutTargetKind.Collection, "no-such-collection"));
        Assert.Equal((400, "No such collection."), (status, answer.Message));
        var toTag = await OkAsync<ShortcutAssignment>(admin, HttpMethod.Post, "api/shortcuts/assignments",
            new ShortcutAssignmentRequest(b.Id, ShortcutTargetKind.Tag, "lab"));
        // An assignment created later gets a higher priority number.
        Assert.True(toTag.Priority > toAgent.Priority);

        var ids = (await OkAsync<List<ShortcutAssignment>>(admin, HttpMethod.Get, "api/shortcuts/assignments")).Select(x => x.Id).ToList();
        ids.Reverse();
        // After reversing the list, the answer keeps the new order and renumbers priorities 1 to
        // n; a list missing one id is refused with 400.
        var reordered = await OkAsync<List<ShortcutAssignment>>(admin, HttpMethod.Post, "api/shortcuts/assignments/reorder", new ShortcutReorderRequest(ids));
        Assert.Equal(ids, reordered.Select(x => x.Id));
        Assert.Equal(Enumerable.Range(1, ids.Count), reordered.Select(x => x.Priority));
        Assert.Equal(400, (await SendAsync<List<ShortcutAssignment>>(admin, HttpMethod.Post, "api/shortcuts/assignments/reorder", new ShortcutReorderRequest(ids[1..]))).Status);

        Assert.True(await OkAsync<bool>(admin, HttpMethod.Delete, $"api/shortcuts/assignments/{toAgent.Id}"));
        // A second delete of the same assignment answers 404.
        Assert.Equal(404, (await SendAsync<bool>(admin, HttpMethod.Delete, $"api/shortcuts/assignments/{toAgent.Id}")).Status);
        // Deleting a policy takes its assignments with it.
        Assert.True(await OkAsync<bool>(admin, HttpMethod.Delete, $"api/shortcuts/policies/{b.Id}"));
        Assert.DoesNotContain(await OkAsync<List<ShortcutAssignment>>(admin, HttpMethod.Get, "api/shortcuts/assignments"), x => x.Id == toTag.Id);
    }

    /// <summary>
    /// Fails the test with the server's message unless the upload answered 200.
    /// </summary>
    private static async Task<ShortcutIconInfo> UploadAsync(HttpClient client, byte[] content, string fileName)
    {
        var (status, answer) = await UploadRawAsync(client, content, fileName);
        Assert.True(status == 200, answer.Message);
        return answer.Data!;
    }

    /// <summary>
    /// The part is always labelled application/octet-stream whatever it holds; the file name
    /// defaults to icon.svg.
    /// </summary>
    private static async Task<(int Status, ApiResponse<ShortcutIconInfo> Body)> UploadRawAsync(HttpClient client, byte[] content, string fileName = "icon.svg")
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(content);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", fileName);
        using var response = await client.PostAsync("api/shortcuts/icons", form);
        // The body is parsed for every status, since callers read Message from 400 answers.
        return ((int)response.StatusCode, (await response.Content.ReadFromJsonAsync<ApiResponse<ShortcutIconInfo>>())!);
    }
}
