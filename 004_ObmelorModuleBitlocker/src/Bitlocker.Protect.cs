/*
 * Declares positional records for the protect flow: a request with an optional policy id, a plan
 * holding a Windows flag, manager, policies, an optional blocking outcome and the last run, and a
 * result pairing an outcome with an optional operation.
 */
using System.Security.Cryptography;
using Obmelor.Shared;
using Obmelor.Module.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bitlocker;

public sealed record BitlockerProtectRequest(long? PolicyId);

public sealed record BitlockerProtectPlan(
    bool Windows,
    string ManagedBy,
    IReadOnlyList<BitlockerPolicy> Policies,
    BitlockerProtectOutcome? Blocker,
    BitlockerProtectOp? LastRun);

public sealed record BitlockerProtectResult(BitlockerProtectOutcome Outcome, BitlockerProtectOp? Op);
