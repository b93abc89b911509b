namespace Obmelor.Module.Bios;

/// <summary>
/// Reads and writes <c>Mod_bios_Baselines</c> and <c>Mod_bios_BaselineSettings</c> - the board's own tables.
/// </summary>
public interface IBiosBaselineStore
{
	/// <summary>Every baseline, ordered by name.</summary>
	Task<IReadOnlyList<BiosBaseline>> GetAllAsync(CancellationToken ct = default);

	/// <summary>The one baseline with <paramref name="id" />, or <c>null</c> if there isn't one.</summary>
	Task<BiosBaseline?> GetAsync(Guid id, CancellationToken ct = default);

	/// <summary>Adds a baseline and its settings, as one transaction - a half-saved baseline is not something to leave.</summary>
	Task<BiosBaseline> CreateAsync(BiosBaselineRequest request, string user, DateTime at, CancellationToken ct = default);

	/// <summary>Replaces the baseline's fields and its settings (the settings wholesale), as one transaction.</summary>
	Task<BiosBaseline?> UpdateAsync(Guid id, BiosBaselineRequest request, string user, DateTime at, CancellationToken ct = default);

	/// <summary>Deletes the baseline. <c>false</c> when it wasn't there.</summary>
	Task<bool> DeleteAsync(Guid id, CancellationToken ct = default);
}
