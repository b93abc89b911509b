namespace Obmelor.Module.Bitlocker;

/// <summary>Recovery-password rotation: keys escrowed longer ago than the settings' interval are replaced.</summary>
public interface IBitlockerRotation
{
    /// <summary>Sends <c>bitlocker/rotate</c> to every connected agent with a key due; returns how many were asked.</summary>
    Task<int> RotateDueAsync(CancellationToken ct);
}
