/*
 * Exposes FileVault escrow over HTTP under api/filevault. Each action hands the agent id and,
 * where needed, the caller's ClaimsPrincipal to IFileVaultService. It then translates the returned
 * outcome enum into an HTTP status wrapped in an ApiResponse envelope. The class-level Authorize
 * requires any authenticated user, and each action narrows that with its own permission policy.
 */
using System.Security.Claims;
using Obmelor.Shared.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Obmelor.Module.Bitlocker;

[ApiController]
[Route("api/filevault")]
[Authorize]
public sealed class FileVaultController : ControllerBase
{
    private readonly IFileVaultService _service;

    public FileVaultController(IFileVaultService service)
    {
        _service = service;
    }

    // Escrow status - the record, never the key.
    [HttpGet("agents/{id:guid}/escrow")]
    [Authorize(Policy = "perm:bitlocker.view")]
    public async Task<ActionResult<ApiResponse<FileVaultEscrowInfo>>> GetEscrow(Guid id, CancellationToken ct)
    {
        var info = await _service.GetEscrowAsync(id, ct);
        // A null result from the service becomes a placeholder record built from the requested id,
        // a false flag and nulls. An agent with nothing escrowed therefore still gets 200.
        return Ok(ApiResponse<FileVaultEscrowInfo>.Ok(info ?? new FileVaultEscrowInfo(id, false, null, null, null)));
    }

    // Force a new personal recovery key; optional credentials are used when no
    // key is escrowed yet or the escrowed one cannot be decrypted.
    [HttpPost("agents/{id:guid}/rotate")]
    [Authorize(Policy = "perm:bitlocker.manage")]
    public async Task<ActionResult<ApiResponse<string>>> Rotate(Guid id, [FromBody] FileVaultRotateRequest? request, CancellationToken ct)
    {
        // The body is optional: a missing body passes null for both username and secret.
        var outcome = await _service.RotateAsync(id, request?.Username, request?.Secret, User, ct);
        // The enum name, such as "Sent", is the payload of the success response.
        var code = outcome.ToString();
        // Outcomes not listed here fall to the final arm and return 409 Conflict.
        return outcome switch
        {
            FileVaultRotateOutcome.Sent => Ok(ApiResponse<string>.Ok(code)),
            FileVaultRotateOutcome.NothingToRotateWith => BadRequest(ApiResponse<string>.Fail(
                "No key is escrowed yet: give the current personal recovery key, or an unlock user's name and password.")),
            FileVaultRotateOutcome.NotARecoveryKey => StatusCode(500, ApiResponse<string>.Fail(
                "The escrowed key could not be decrypted: give the current personal recovery key or an unlock user's password.")),
            FileVaultRotateOutcome.Forbidden => StatusCode(403, ApiResponse<string>.Fail(
                "Rotating requires bitlocker.manage.")),
            _ => Conflict(ApiResponse<string>.Fail("Nothing was sent: the agent is offline, not a Mac, or the module is not licensed."))
        };
    }

    // Reveal - every call is audited with the reason; NoStore.
    [HttpPost("agents/{id:guid}/reveal")]
    [Authorize(Policy = "perm:bitlocker.reveal")]
    public async Task<ActionResult<ApiResponse<string>>> Reveal(Guid id, [FromBody] FileVaultRevealRequest? request, CancellationToken ct)
    {
        // A missing body or reason is passed on as an empty string. The service then decides
        // whether that is a ReasonRequired outcome, which maps to 400.
        var result = await _service.RevealAsync(id, request?.Reason ?? "", User, ct);
        if (result.Outcome == FileVaultRevealOutcome.Revealed)
        {
            Response.Headers.CacheControl = "no-store";
            Response.Headers.Pragma = "no-cache";
            // The null-forgiving operator relies on the Revealed outcome always carrying a key.
            return Ok(ApiResponse<string>.Ok(result.RecoveryKey!));
        }

        // Any other outcome reaches the default arm and is reported as a decryption failure with
        // status 500.
        return result.Outcome switch
        {
            FileVaultRevealOutcome.ReasonRequired => BadRequest(ApiResponse<string>.Fail("A reason is required to reveal a recovery key.")),
            FileVaultRevealOutcome.NotFound => NotFound(ApiResponse<string>.Fail("No FileVault recovery key is escrowed for that agent.")),
            FileVaultRevealOutcome.Forbidden => StatusCode(403, ApiResponse<string>.Fail("Revealing a recovery key requires the bitlocker.reveal permission.")),
            FileVaultRevealOutcome.AuditFailed => StatusCode(500, ApiResponse<string>.Fail("The reveal could not be audited, so the key was withheld.")),
            _ => StatusCode(500, ApiResponse<string>.Fail("The stored recovery key could not be decrypted."))
        };
    }
}
