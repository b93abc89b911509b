namespace Obmelor.Module.Power;

/// <summary>Decides whether a power report means drift, and pushes a fresh apply when it does.</summary>
public interface IPowerEnforcement
{
    /// <summary>
    /// After an agent's report has been recorded: if it shows drift and the agent is connected,
    /// send an <c>apply</c>.
    /// </summary>
    Task<PowerSendOutcome> EvaluateAndApplyAsync(Guid agentId, CancellationToken ct);

    /// <summary>Evaluates every connected agent that has reported; used at startup.</summary>
    Task<int> EvaluateFleetAsync(CancellationToken ct);

    /// <summary>
    /// Bypasses <see cref="PowerSettings.AutoConvergeEnabled"/> and sends the apply whenever the
    /// agent is connected and not already converged. The assignment change hook calls this, so a
    /// widened policy takes effect without the agent reporting again.
    /// </summary>
    Task<PowerSendOutcome> ReevaluateAsync(Guid agentId, CancellationToken ct);

    /// <summary>Like <see cref="EvaluateFleetAsync"/>; counts sends, not evaluations.</summary>
    Task<int> ReevaluateFleetAsync(CancellationToken ct);
}
