using System;

namespace Obmelor.Module.Bitlocker;

/// <summary>
/// Per-agent FileVault escrow state: whether a key is stored, when it was escrowed,
/// and the last escrow error, if any.
/// </summary>
public sealed record FileVaultEscrowInfo(
    Guid AgentId,
    bool HasKey,
    DateTime? EscrowedAt,
    string? LastError,
    DateTime? LastErrorAt);
