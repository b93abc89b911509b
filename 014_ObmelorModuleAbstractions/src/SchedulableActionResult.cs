namespace Obmelor.Module.Abstractions;

/// <summary>
/// Outcome of a scheduled action run.
/// </summary>
/// <param name="AffectedCount">Number of items the run touched.</param>
public sealed record SchedulableActionResult(int AffectedCount)
{
    public static SchedulableActionResult Ok(int affectedCount) => new(affectedCount);
}
