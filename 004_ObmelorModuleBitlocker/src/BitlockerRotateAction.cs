/*
 * Exposes key rotation as a scheduled job: each run makes one rotation pass and reports its count
 * as a success result.
 */
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bitlocker;

/// <summary>Scheduled job: rotates the recovery keys that are due.</summary>
public sealed class BitlockerRotateAction : ISchedulableAction
{
    private readonly IBitlockerRotation _rotation;

    public BitlockerRotateAction(IBitlockerRotation rotation)
    {
        _rotation = rotation;
    }

    public string ActionType => "bitlocker.rotate";
    public string DisplayNameKey => "Bitlocker.Scheduler.Rotate.Title";
    public string DescriptionKey => "Bitlocker.Scheduler.Rotate.Description";
    public string RequiredPermission => BitlockerModule.ManagePermission;

    /// <summary>
    /// The Ok value is the number of agents RotateDueAsync asked to rotate. A blocked module or
    /// rotation turned off also gives 0.
    /// </summary>
    public async Task<SchedulableActionResult> ExecuteAsync(SchedulableActionContext context, CancellationToken ct) =>
        SchedulableActionResult.Ok(await _rotation.RotateDueAsync(ct));
}
