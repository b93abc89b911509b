namespace Obmelor.Module.Bios;

/// <summary>
/// The one save that went wrong, and how - a tag rather than a sentence; the page decides what to say, and says it
/// differently between making one and changing one (an id that is no longer there).
/// </summary>
public sealed record BiosBaselineSaveResult(BiosBaseline? Baseline, BiosBaselineProblem? Problem, bool NotFound = false)
{
	/// <summary>Whether the save went through.</summary>
	public bool Saved => Baseline is not null;
}

/// <summary>
/// A baseline save that is wrong - what was asked is enough for most answers; the one that asks something of the
/// database (a second baseline with the same name) is found by <see cref="BiosBaselineService" />.
/// <c>Setting</c> names the row a problem is about (an attribute the catalog doesn't list, a value a machine won't
/// accept).
/// </summary>
public sealed record BiosBaselineProblem(string Error, string? Setting = null);
