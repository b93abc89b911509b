using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Bios;

/// <summary>
/// Validates and saves a <see cref="BiosBaseline" /> before handing it to the store.
/// </summary>
public sealed class BiosBaselineService
{
	private readonly IBiosBaselineStore _baselines;
	private readonly IBiosStore _store;
	private readonly IAuditProvider? _audit;
	private readonly IModuleAgentNotifier? _notifier;
	private readonly ILogger<BiosBaselineService> _logger;

	public BiosBaselineService(IBiosBaselineStore baselines, IBiosStore store,
		ILogger<BiosBaselineService> logger, IAuditProvider? audit = null, IModuleAgentNotifier? notifier = null)
	{
		_baselines = baselines;
		_store = store;
		_logger = logger;
		_audit = audit;
		_notifier = notifier;
	}

	/// <summary>
	/// Saves the editor's boards. <paramref name="id" /> null makes a new baseline; otherwise the one with that id is
	/// replaced.
	/// </summary>
	/// <param name="id">The baseline to change, or null to make one.</param>
	/// <param name="request">The boards the editor sent.</param>
	/// <param name="user">Who asked - stamped on the row as creator on a create, as updater on a change.</param>
	/// <param name="ct">For the task.</param>
	public async Task<BiosBaselineSaveResult> SaveAsync(Guid? id, BiosBaselineRequest request, string user, CancellationToken ct = default)
	{
		// The vendor's catalog - every setting's name is checked against it, and every setting's value against the
		// machine it names. The vendor's list of what it won't change rides along: an attribute on that list is never
		// a baseline's to hold.
		string vendor = request.Vendor?.Trim() ?? "";
		// A blank vendor skips the store entirely. Check then reports VendorRequired before it
		// looks at the empty catalog.
		IReadOnlyList<BiosCatalogEntry> catalog = vendor.Length == 0
			? []
			: await _store.GetCatalogAsync(vendor, null, ct);
		IReadOnlySet<string> withheld = vendor.Length == 0
			? new HashSet<string>(StringComparer.Ordinal)
			: await _store.GetWithheldNamesAsync(vendor, ct);
		// The cheap checks run before every baseline is loaded for the not-found and name checks.
		BiosBaselineProblem? problem = BiosBaselineRules.Check(request, catalog, withheld);
		if (problem is not null)
		{
			return new BiosBaselineSaveResult(null, problem);
		}

		IReadOnlyList<BiosBaseline> all = await _baselines.GetAllAsync(ct);
		// An id that no longer exists is reported as not found before any name clash.
		if (id is { } existing && all.All(b => b.Id != existing))
		{
			return new BiosBaselineSaveResult(null, null, NotFound: true);
		}

		// A second baseline with the same name - a rule the database doesn't enforce. Checked case-blind and trimmed;
		// the page shows back what was wrong, and nothing is saved.
		if (all.Any(b => b.Id != id && BiosBaselineRules.SameName(b.Name, request.Name)))
		{
			return new BiosBaselineSaveResult(null, new BiosBaselineProblem(BiosBaselineProblems.NameTaken));
		}

		// Local time, stored without a zone.
		BiosBaseline? saved = id is { } change
			? await _baselines.UpdateAsync(change, request, user, DateTime.Now, ct)
			: await _baselines.CreateAsync(request, user, DateTime.Now, ct);
		// The row can vanish between the check above and the update; that also counts as not
		// found.
		if (saved is null)
		{
			return new BiosBaselineSaveResult(null, null, NotFound: true);
		}

		// Audit and notify run only after the write has finished. Neither can turn a finished save
		// into a failure.
		await AuditAsync(BiosAudit.Baseline(id is null ? "Create" : "Update", saved, user), ct);
		await NotifyAsync(ct);
		return new BiosBaselineSaveResult(saved, null);
	}

	/// <summary>
	/// Deletes a baseline, as the editor said.
	/// </summary>
	/// <returns><c>true</c> when there was one to delete; <c>false</c> when it wasn't there to begin with.</returns>
	public async Task<bool> DeleteAsync(Guid id, string user, CancellationToken ct = default)
	{
		BiosBaseline? baseline = await _baselines.GetAsync(id, ct);
		// Loaded first so the audit row can describe what was deleted. The short-circuit skips the
		// delete when the baseline is already gone.
		if (baseline is null || !await _baselines.DeleteAsync(id, ct))
		{
			return false;
		}

		await AuditAsync(BiosAudit.Baseline("Delete", baseline, user), ct);
		await NotifyAsync(ct);
		return true;
	}

	/// <summary>
	/// A row's write - a failure (a backing table that doesn't exist, a database gone away) is logged, not raised: the
	/// save already finished its work.
	/// </summary>
	private async Task AuditAsync(AuditEvent row, CancellationToken ct)
	{
		if (_audit is null)
		{
			return;
		}

		// Cancellation is not caught, so a cancelled audit write surfaces even though the save has
		// already gone through.
		try
		{
			await _audit.LogAsync(row, ct);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogError(ex, "BIOS: the {EventType} audit row could not be written", row.EventType);
		}
	}

	/// <summary>
	/// Tells the agents the module's baselines changed. A failed delivery is logged and nothing else.
	/// </summary>
	private async Task NotifyAsync(CancellationToken ct)
	{
		if (_notifier is null)
		{
			return;
		}

		try
		{
			// The same module id that BiosAuditEvents declares.
			await _notifier.NotifyModuleAsync("bios", ct);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogWarning(ex, "BIOS: the open BIOS screens could not be told a baseline changed");
		}
	}
}
