/*
 * Maps the shortcuts REST routes under api/shortcuts onto IShortcutsService for writes, and onto
 * the policy and settings stores for plain reads. Reads require perm:shortcuts.view and writes
 * require perm:shortcuts.manage. Operations that touch items or paths also check the full-path
 * permission and hand the answer to the service. Writes go through Run or RunBool, which turn a
 * null or false result and the module's exceptions into 404, 400, 403 or 409. The caller's name is
 * passed down for auditing.
 */
using Obmelor.Shared.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// The thin HTTP face of <see cref="IShortcutsService"/>: validation, audit and events live in
/// the service; this maps its answers to status codes.
/// </summary>
[ApiController]
[Route("api/shortcuts")]
[Authorize]
public sealed class ShortcutsController(IShortcutsService service, IShortcutsPolicyStore store, IShortcutsSettingsStore settings,
    IAuthorizationService authorization) : ControllerBase
{
    /// <summary>
    /// These are authorization policy names with a "perm:" prefix, the same form MayFullPathAsync
    /// builds for the full-path permission.
    /// </summary>
    private const string ViewPolicy = "perm:shortcuts.view";
    private const string ManagePolicy = "perm:shortcuts.manage";
    /// <summary>
    /// This is the 404 text for operations keyed by a policy id, and also for create, where a null
    /// from the service counts as not found.
    /// </summary>
    private const string NoPolicy = "No such shortcut policy.";

    /// <summary>
    /// Falls back to "unknown" when the principal has no name, so the service always gets a user
    /// string.
    /// </summary>
    private string Caller => User?.Identity?.Name ?? "unknown";

    // ---- settings -------------------------------------------------------------

    [HttpGet("settings")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<ShortcutsSettings>>> GetSettings(CancellationToken ct) =>
        Ok(ApiResponse<ShortcutsSettings>.Ok(await settings.GetAsync(ct)));

    /// <summary>
    /// A null notFound makes a null result from the service answer 404 with the generic "Not
    /// found.".
    /// </summary>
    [HttpPut("settings")]
    [Authorize(Policy = ManagePolicy)]
    public Task<ActionResult<ApiResponse<ShortcutsSettings>>> PutSettings([FromBody] ShortcutsSettingsRequest request, CancellationToken ct) =>
        Run<ShortcutsSettings>(async () => await service.SaveSettingsAsync(request, Caller, ct), null);

    // ---- policies -------------------------------------------------------------

    [HttpGet("policies")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<ShortcutPolicyRecord>>>> GetPolicies(CancellationToken ct) =>
        Ok(ApiResponse<IReadOnlyList<ShortcutPolicyRecord>>.Ok(await store.GetPoliciesAsync(ct)));

    [HttpPost("policies")]
    [Authorize(Policy = ManagePolicy)]
    public Task<ActionResult<ApiResponse<ShortcutPolicyRecord>>> CreatePolicy([FromBody] ShortcutPolicyRequest request, CancellationToken ct) =>
        Run<ShortcutPolicyRecord>(async () => await service.CreatePolicyAsync(request, Caller, ct), NoPolicy);

    /// <summary>
    /// T is inferred from the service call, so no async lambda wrapper is needed.
    /// </summary>
    [HttpPut("policies/{id:long}")]
    [Authorize(Policy = ManagePolicy)]
    public Task<ActionResult<ApiResponse<ShortcutPolicyRecord>>> UpdatePolicy(long id, [FromBody] ShortcutPolicyRequest request, CancellationToken ct) =>
        Run(() => service.UpdatePolicyAsync(id, request, Caller, ct), NoPolicy);

    [HttpDelete("policies/{id:long}")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<bool>>> DeletePolicy(long id, CancellationToken ct)
    {
        // Whether the caller holds the full-path permission is decided here and passed to the
        // service. If the service refuses for that reason, it throws ShortcutsForbiddenException,
        // which becomes a 403.
        bool may = await MayFullPathAsync();
        return await RunBool(() => service.DeletePolicyAsync(id, Caller, may, ct), NoPolicy);
    }

    // ---- items ----------------------------------------------------------------

    [HttpPost("policies/{id:long}/items")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<ShortcutItemRecord>>> CreateItem(long id, [FromBody] ShortcutItemRequest request, CancellationToken ct)
    {
        // The flag is read before the service call so that the service decides item changes with
        // the caller's full-path right.
        bool may = await MayFullPathAsync();
        return await Run(() => service.CreateItemAsync(id, request, Caller, may, ct), NoPolicy);
    }

    [HttpPut("policies/{id:long}/items/{itemId:long}")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<ShortcutItemRecord>>> UpdateItem(long id, long itemId, [FromBody] ShortcutItemRequest request, CancellationToken ct)
    {
        // The same flag as in create is passed. A missing policy or item both answer the
        // item-specific 404 text.
        bool may = await MayFullPathAsync();
        return await Run(() => service.UpdateItemAsync(id, itemId, request, Caller, may, ct), "No such shortcut item.");
    }

    [HttpDelete("policies/{id:long}/items/{itemId:long}")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<bool>>> DeleteItem(long id, long itemId, CancellationToken ct)
    {
        // A false result from the service becomes a 404, and a forbidden delete becomes a 403
        // through RunBool.
        bool may = await MayFullPathAsync();
        return await RunBool(() => service.DeleteItemAsync(id, itemId, Caller, may, ct), "No such shortcut item.");
    }

    // ---- icons ----------------------------------------------------------------

    /// <summary>Uploads one icon as the multipart field "file"; answers its hash and format.</summary>
    [HttpPost("icons")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<ShortcutIconInfo>>> UploadIcon(IFormFile? file, CancellationToken ct)
    {
        // A request with no "file" field gets a 400 before anything is read.
        if (file is null)
        {
            return BadRequest(ApiResponse<ShortcutIconInfo>.Fail("An icon file (form field 'file') is required."));
        }
        // The whole upload is buffered in memory and passed on as a byte array. Checks on its
        // content happen in the service, and an ArgumentException from it becomes a 400.
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer, ct);
        return await Run<ShortcutIconInfo>(async () => await service.UploadIconAsync(buffer.ToArray(), file.FileName, Caller, ct), null);
    }

    // ---- assignments ----------------------------------------------------------

    [HttpGet("assignments")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<ShortcutAssignment>>>> GetAssignments(CancellationToken ct) =>
        Ok(ApiResponse<IReadOnlyList<ShortcutAssignment>>.Ok(await store.GetAssignmentsAsync(ct)));

    /// <summary>
    /// Rule violations thrown as ArgumentException become 400, and a null result becomes the
    /// generic 404.
    /// </summary>
    [HttpPost("assignments")]
    [Authorize(Policy = ManagePolicy)]
    public Task<ActionResult<ApiResponse<ShortcutAssignment>>> CreateAssignment([FromBody] ShortcutAssignmentRequest request, CancellationToken ct) =>
        Run<ShortcutAssignment>(async () => await service.CreateAssignmentAsync(request, Caller, ct), null);

    /// <summary>
    /// RunBool does not catch ArgumentException, so only false (404) and forbidden (403) are mapped
    /// here, and any other exception propagates.
    /// </summary>
    [HttpDelete("assignments/{id:long}")]
    [Authorize(Policy = ManagePolicy)]
    public Task<ActionResult<ApiResponse<bool>>> DeleteAssignment(long id, CancellationToken ct) =>
        RunBool(() => service.DeleteAssignmentAsync(id, Caller, ct), "No such shortcut assignment.");

    [HttpPost("assignments/reorder")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<ShortcutAssignment>>>> Reorder([FromBody] ShortcutReorderRequest request, CancellationToken ct)
    {
        // A missing body, missing ids, or a false answer from the service all give the same 400.
        // On success, the reply is the full list read back from the store.
        if (request?.AssignmentIds is null || !await service.ReorderAsync(request.AssignmentIds, Caller, ct))
        {
            return BadRequest(ApiResponse<IReadOnlyList<ShortcutAssignment>>.Fail("assignmentIds must list every assignment exactly once (at most 10,000)."));
        }
        return Ok(ApiResponse<IReadOnlyList<ShortcutAssignment>>.Ok(await store.GetAssignmentsAsync(ct)));
    }

    // ---- agents ---------------------------------------------------------------

    [HttpGet("agents/{id:guid}/items")]
    [Authorize(Policy = ViewPolicy)]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<ShortcutAgentRow>>>> GetAgentItems(
        Guid id, [FromServices] IShortcutsAgentView view, CancellationToken ct)
    {
        // The rows are built before the permission check. Without full-path rights, each row is
        // copied with `with` and only Path is blanked.
        var rows = await view.GetRowsAsync(id, ct);
        // The exact paths are for holders of shortcuts.fullpath only.
        return Ok(ApiResponse<IReadOnlyList<ShortcutAgentRow>>.Ok(await MayFullPathAsync() ? rows : rows.Select(r => r with { Path = "" }).ToList()));
    }

    /// <summary>Asks the agent for its status now; 409 when it was not sent (not licensed or not connected).</summary>
    [HttpPost("agents/{id:guid}/status")]
    [Authorize(Policy = ManagePolicy)]
    public async Task<ActionResult<ApiResponse<bool>>> RequestStatus(Guid id, CancellationToken ct) =>
        await service.RequestStatusAsync(id, Caller, ct)
            ? Ok(ApiResponse<bool>.Ok(true))
            : Conflict(ApiResponse<bool>.Fail("The status request was not sent: the module is not licensed or the agent is not connected."));

    // ---- helpers --------------------------------------------------------------

    private async Task<bool> MayFullPathAsync() =>
        (await authorization.AuthorizeAsync(User, "perm:" + ShortcutsModule.FullPathPermission)).Succeeded;

    /// <summary>Maps the service's answers: null → 404, refused → 400, forbidden → 403, duplicate name → 409.</summary>
    private async Task<ActionResult<ApiResponse<T>>> Run<T>(Func<Task<T?>> call, string? notFound) where T : class
    {
        // Only these three exception types are mapped; anything else propagates to the framework.
        try
        {
            // A non-null result gives 200. A null result gives 404 with notFound, or with "Not
            // found." when none was given.
            return await call() is { } result ? Ok(ApiResponse<T>.Ok(result)) : NotFound(ApiResponse<T>.Fail(notFound ?? "Not found."));
        }
        catch (ArgumentException ex)
        {
            // The 400 text comes from ShortcutsRules.Problem rather than from the raw exception
            // message.
            return BadRequest(ApiResponse<T>.Fail(ShortcutsRules.Problem(ex)));
        }
        catch (ShortcutsForbiddenException ex)
        {
            return StatusCode(StatusCodes.Status403Forbidden, ApiResponse<T>.Fail(ex.Message));
        }
        catch (ShortcutsDuplicatePolicyNameException ex)
        {
            return Conflict(ApiResponse<T>.Fail(ex.Message));
        }
    }

    /// <summary>
    /// This is the bool counterpart of Run: true gives 200 with true, and false gives 404 with the
    /// given text.
    /// </summary>
    private async Task<ActionResult<ApiResponse<bool>>> RunBool(Func<Task<bool>> call, string notFound)
    {
        try
        {
            return await call() ? Ok(ApiResponse<bool>.Ok(true)) : NotFound(ApiResponse<bool>.Fail(notFound));
        }
        catch (ShortcutsForbiddenException ex)
        {
            return StatusCode(StatusCodes.Status403Forbidden, ApiResponse<bool>.Fail(ex.Message));
        }
    }
}
