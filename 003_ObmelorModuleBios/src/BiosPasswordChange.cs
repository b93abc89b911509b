namespace Obmelor.Module.Bios;

/// <summary>
/// A password change as <see cref="IBiosPasswordService"/> takes it: the passwords by Secret
/// credential id. With no current id and <c>CurrentIsNone</c> false, the escrowed one is used.
/// </summary>
public sealed record BiosPasswordChange(
    BiosPasswordMode Mode,
    Guid? NewCredentialId,
    Guid? CurrentCredentialId,
    bool CurrentIsNone);

/// <summary>Whether a password change went out to one agent, or why not.</summary>
public sealed record BiosPasswordSendResult(Guid AgentId, string? Hostname, BiosPasswordSendOutcome Outcome);
