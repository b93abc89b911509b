namespace Obmelor.Module.Abstractions;

/// <summary>
/// One run of a scheduled action.
/// </summary>
/// <param name="JobName">Name the user gave the job.</param>
public sealed record SchedulableActionContext(string JobName);
