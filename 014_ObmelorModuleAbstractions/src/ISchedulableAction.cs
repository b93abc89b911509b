namespace Obmelor.Module.Abstractions;

/// <summary>
/// An action the scheduler can run.
/// </summary>
public interface ISchedulableAction
{
    /// <summary>Stored id, e.g. "power.evaluate".</summary>
    string ActionType { get; }

    string DisplayNameKey { get; }

    string DescriptionKey { get; }

    /// <summary>Permission needed to schedule or run the action.</summary>
    string RequiredPermission { get; }

    Task<SchedulableActionResult> ExecuteAsync(SchedulableActionContext context, CancellationToken ct);
}
