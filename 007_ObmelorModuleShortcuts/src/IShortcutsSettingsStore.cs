namespace Obmelor.Module.Shortcuts;

/// <summary>Persistence for the single settings row.</summary>
public interface IShortcutsSettingsStore
{
    Task<ShortcutsSettings> GetAsync(CancellationToken ct);
    Task SetAsync(ShortcutsSettings settings, CancellationToken ct);
}
