using Obmelor.Module.Abstractions;
using Obmelor.Shared.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Obmelor.Module.Bios;

/// <param name="CredentialId">The secret credential to use, or <c>null</c> for the inherited
/// default. An all-zero id means the same as <paramref name="NoPassword"/>.</param>
/// <param name="NoPassword">Explicitly sets without a password.</param>
public sealed record BiosRemediateRequest(Guid? CredentialId, bool NoPassword = false)
{
    /// <summary>
    /// The credential for <see cref="IBiosRemediator.RemediateAsync"/>: <c>null</c> for
    /// "inherit the default", the well-known <see cref="BiosRemediator.NoPassword"/> for "none".
    /// </summary>
    public Guid? Effective => NoPassword ? BiosRemediator.NoPassword : CredentialId;
}

/// <summary>
/// The <c>bios.remediate</c>-gated entry points: push a baseline's drift to one agent, read
/// what the last push did, and list the module's secret credentials the console offers for the
/// BIOS password.
/// </summary>
[ApiController]
[Authorize(Policy = "perm:bios.view")]
public sealed class BiosRemediationController : ControllerBase
{
    /// <summary>
    /// 16 KB limit on the file itself. The request limit of 64 KB leaves room for the form fields
    /// around it.
    /// </summary>
    private const long MaxPasswordFileBytes = 16 * 1024;

    private readonly IBiosRemediator _remediator;
    private readonly IBiosRemediationStore _store;
    private readonly IModuleHost _host;

    public BiosRemediationController(IBiosRemediator remediator, IBiosRemediationStore store, IModuleHost host)
    {
        _remediator = remediator; _store = store; _host = host;
    }

    /// <summary>
    /// This name is recorded as the requester in the store, the audit row and the credential's
    /// creator. "unknown" covers an identity with no name.
    /// </summary>
    private string Caller => User.Identity?.Name ?? "unknown";

    /// <summary>
    /// Sends the agent's baseline's drifted attributes, with the BIOS password resolved from a
    /// Secret credential. The baseline decides what is sent; the caller only picks the
    /// password, and the same <c>credentials.use</c> gate as any other secret credential does.
    /// </summary>
    [HttpPost("api/agents/{agentId:guid}/bios-remediate")]
    [Authorize(Policy = "perm:bios.remediate")]
    public async Task<ActionResult<ApiResponse<BiosRemediateResult>>> Remediate(
        Guid agentId, [FromBody] BiosRemediateRequest request, CancellationToken ct)
    {
        // A missing body becomes a null credential, which inherits the escrowed default rather
        // than meaning "no password".
        var result = await _remediator.RemediateAsync(agentId, request?.Effective, Caller, ct);
        var message = Explain(result);
        // Only NotFound and CredentialNotAllowed get an error status. Every other non-Sent outcome
        // is a 200 whose response body carries the failure.
        return result.Outcome switch
        {
            BiosRemediateOutcome.Sent => Ok(ApiResponse<BiosRemediateResult>.Ok(result, message)),
            BiosRemediateOutcome.NotFound => NotFound(ApiResponse<BiosRemediateResult>.Fail(message, result)),
            BiosRemediateOutcome.CredentialNotAllowed => StatusCode(StatusCodes.Status403Forbidden,
                ApiResponse<BiosRemediateResult>.Fail(message, result)),
            _ => Ok(ApiResponse<BiosRemediateResult>.Fail(message, result)),
        };
    }

    /// <summary>What the last push to this agent did.</summary>
    [HttpGet("api/agents/{agentId:guid}/bios-remediation")]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<BiosRemediationItem>>>> GetRemediation(
        Guid agentId, CancellationToken ct)
    {
        var rows = await _store.GetAsync(agentId, ct);
        return Ok(ApiResponse<IReadOnlyList<BiosRemediationItem>>.Ok(rows, null));
    }

    /// <summary>
    /// The secret credentials, whatever their subtype: the console's password picker filters
    /// to the ones it can use, since the subtype rides along.
    /// </summary>
    [HttpGet("api/bios/password-credentials")]
    [Authorize(Policy = "perm:bios.remediate")]
    public async Task<ActionResult<ApiResponse<IReadOnlyList<ModuleSecretCredential>>>> GetPasswordCredentials(
        CancellationToken ct)
    {
        var list = await _host.GetSecretCredentialsAsync(ct);
        return Ok(ApiResponse<IReadOnlyList<ModuleSecretCredential>>.Ok(list, null));
    }

    /// <summary>
    /// A whole HP <c>HPQPswd .bin</c> password file, stored as a Secret credential: the binary
    /// is wrapped in the credential's one encrypted field, and the server resolves and
    /// unwraps it at push time. Needs both <c>bios.remediate</c> (it exists to be used by a
    /// remediation) and <c>credentials.manage</c> (it creates module data).
    /// </summary>
    [HttpPost("api/bios/password-files")]
    [Authorize(Policy = "perm:bios.remediate")]
    [Authorize(Policy = "perm:credentials.manage")]
    [RequestSizeLimit(64 * 1024)]
    public async Task<ActionResult<ApiResponse<ModuleSecretCredential>>> UploadPasswordFile(
        [FromForm] string name, IFormFile? file, [FromForm] string? description, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(name))
            return BadRequest(ApiResponse<ModuleSecretCredential>.Fail("A credential name is required."));
        // Null and zero-length files are rejected together. An empty file would otherwise be
        // stored as a credential with nothing in it.
        if (file is null || file.Length == 0)
            return BadRequest(ApiResponse<ModuleSecretCredential>.Fail("The password file is empty."));
        if (file.Length > MaxPasswordFileBytes)
            return BadRequest(ApiResponse<ModuleSecretCredential>.Fail(
                $"An HP password file is at most {MaxPasswordFileBytes / 1024} KB."));

        // Copy the binary into a buffer; its length is already bounded by the
        // RequestSizeLimit and the check above.
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer, ct);

        // The name is trimmed before storing, so names that differ only in surrounding spaces
        // collide and produce the Conflict below.
        var credential = await BiosPasswordFiles.StoreAsync(_host, name.Trim(), description,
            buffer.ToArray(), Caller, ct);

        return credential is null
            ? Conflict(ApiResponse<ModuleSecretCredential>.Fail("A credential with this name already exists."))
            : Ok(ApiResponse<ModuleSecretCredential>.Ok(
                credential, "HP password file stored in the credential store."));
    }

    /// <summary>
    /// Sent interpolates result.Settings, the count passed by RemediateAsync. The default arm
    /// covers NotConnected and any outcome added later.
    /// </summary>
    internal static string Explain(BiosRemediateResult result) => result.Outcome switch
    {
        BiosRemediateOutcome.Sent => $"Sent {result.Settings} drifted attribute(s). They take effect at the machine's next restart.",
        BiosRemediateOutcome.NotLicensed => "BIOS configuration is not licensed on this server.",
        BiosRemediateOutcome.NotFound => "Agent not found.",
        BiosRemediateOutcome.NotSupported => "This agent has no vendor BIOS provider (or is not Windows).",
        BiosRemediateOutcome.NothingDrifted => "Nothing to remediate: no attribute of this agent's baseline is drifted.",
        BiosRemediateOutcome.CredentialNotFound => "The BIOS password credential was not found (or is not an active Secret credential).",
        BiosRemediateOutcome.CredentialNotAllowed => "Using a stored credential requires the 'credentials.use' permission.",
        _ => "The agent is not connected.",
    };
}

/// <summary>
/// The HP password file workflow behind
/// <c>POST /api/bios/password-files</c>, extracted so the one storage decision has one place:
/// the uploaded binary is wrapped into the <see cref="BiosPasswordSecret"/> envelope and
/// stored as an ordinary Secret credential. The matching unwrap at send time is
/// <see cref="BiosPasswordSecret"/>'s as well.
/// </summary>
public static class BiosPasswordFiles
{
    /// <summary>What a stored file-credential is described as when the form gave no description.</summary>
    public const string Description = "HP BIOS password file (HPQPswd .bin)";

    /// <summary>
    /// Wraps the binary and stores it as a secret credential.
    /// <c>null</c> means the name is already taken.
    /// </summary>
    public static Task<ModuleSecretCredential?> StoreAsync(
        IModuleHost host, string name, string? description, byte[] file, string? user, CancellationToken ct)
        => host.CreateSecretCredentialAsync(
            name,
            string.IsNullOrWhiteSpace(description) ? Description : description.Trim(),
            BiosPasswordSecret.FromHpFile(file),
            user,
            ct);
}
