using System.Globalization;

namespace Obmelor.Module.Bios;

/// <summary>
/// The rules a baseline save has to pass.
/// <para>
/// A saved baseline has to mean something to whoever reads it back six months from now - so the name, the vendor, the
/// model pattern and the settings map all have shapes, enforced here and nowhere else. Each setting is checked against
/// the vendor's catalog of the machines the pattern reaches.
/// </para><para>
/// The problem is a tag; the page words it.
/// </para>
/// </summary>
public static class BiosBaselineRules
{
	/// <summary>How many characters a baseline's name may run to.</summary>
	public const int MaxNameLength = 200;

	/// <summary>How many characters a baseline's description may run to.</summary>
	public const int MaxDescriptionLength = 500;

	/// <summary>How many characters a baseline's model pattern may run to.</summary>
	public const int MaxMatchLength = 200;

	/// <summary>
	/// The shape of a saved baseline - the cheap half, with no question asked of the store.
	/// </summary>
	/// <param name="request">The boards being saved.</param>
	/// <param name="catalog">
	/// The vendor's whole catalog. Every setting's name and value is checked against the machines in it that the model
	/// pattern reaches.
	/// </param>
	/// <param name="withheld">
	/// The attributes on the vendor's list of what it won't change. A setting on that list never gets past here.
	/// </param>
	public static BiosBaselineProblem? Check(
		BiosBaselineRequest request,
		IReadOnlyList<BiosCatalogEntry> catalog,
		IReadOnlySet<string> withheld)
	{
		// The first rule that fails is the only one reported, so the order of these checks decides
		// which problem the page shows. A name of only spaces counts as missing.
		if (string.IsNullOrWhiteSpace(request.Name))
		{
			return new BiosBaselineProblem(BiosBaselineProblems.NameRequired);
		}

		// Measured after trimming, as the store saves it trimmed; padding never pushes a name over
		// the limit.
		if (request.Name.Trim().Length > MaxNameLength)
		{
			return new BiosBaselineProblem(BiosBaselineProblems.NameTooLong);
		}

		// A null description passes: the null-conditional gives a null length, and a null compared
		// with > is false.
		if (request.Description?.Trim().Length > MaxDescriptionLength)
		{
			return new BiosBaselineProblem(BiosBaselineProblems.DescriptionTooLong);
		}

		if (string.IsNullOrWhiteSpace(request.Vendor))
		{
			return new BiosBaselineProblem(BiosBaselineProblems.VendorRequired);
		}

		// A null pattern is treated as empty, so it is reported as missing rather than throwing.
		string match = request.ModelMatch?.Trim() ?? "";
		if (match.Length == 0)
		{
			return new BiosBaselineProblem(BiosBaselineProblems.ModelMatchRequired);
		}

		// A wildcard, if the pattern carries one, is a trailing one - a * in the middle has no meaning the matching
		// could honour.
		int star = match.IndexOf('*');
		// "Latitude*" and a lone "*" pass (the star is the last character); "Lat*itude" is
		// refused.
		if (match.Length > MaxMatchLength || (star >= 0 && star != match.Length - 1))
		{
			return new BiosBaselineProblem(BiosBaselineProblems.ModelMatchInvalid);
		}

		// A null map and an empty map are both refused.
		if (request.Settings is not { Count: > 0 } settings)
		{
			return new BiosBaselineProblem(BiosBaselineProblems.NoSettings);
		}

		// The vendor's machines this pattern reaches - each setting's shape is taken from a machine it reaches, so a
		// model's own settings are checked against that model. No reach at all is a board no known machine uses.
		var reached = catalog
			.Where(c =>
				string.Equals(c.Vendor, request.Vendor.Trim(), StringComparison.OrdinalIgnoreCase) &&
				BiosModelMatch.Matches(match, c.Model))
			.ToList();
		// Also reached when the vendor has no catalog at all, since an empty catalog reaches
		// nothing.
		if (reached.Count == 0)
		{
			return new BiosBaselineProblem(BiosBaselineProblems.NoCatalogModel);
		}

		// Stops at the first bad setting, in the map's own enumeration order.
		foreach ((string name, string? desired) in settings)
		{
			// Still on the catalog, as somewhere a machine in the reach has it. The catalog is checked before the list,
			// so it's the stale name that is reported.
			List<BiosCatalogEntry> machines = reached
				.Where(c => string.Equals(c.Name, name, StringComparison.Ordinal))
				.ToList();
			// Names compare ordinally, so a name that differs from the catalog only by case is
			// unknown.
			if (machines.Count == 0)
			{
				return new BiosBaselineProblem(BiosBaselineProblems.UnknownAttribute, name);
			}

			// One read-only entry, or one not of a simple type, anywhere in the reach makes the
			// setting unmanageable for the whole pattern.
			if (withheld.Contains(name) || machines.Any(e => e.IsReadOnly || e.Type is not (BiosSettingType.Enumeration or BiosSettingType.Integer or BiosSettingType.String)))
			{
				return new BiosBaselineProblem(BiosBaselineProblems.NotManageable, name);
			}

			// The desired value is legal on EVERY machine the pattern reaches, not only the editor's one.
			if (desired is null || machines.Any(e => !IsLegal(e, desired)))
			{
				// A null value is never legal, whatever the type.
				return new BiosBaselineProblem(BiosBaselineProblems.IllegalValue, name);
			}
		}

		// Null means every rule passed.
		return null;
	}

	/// <summary>
	/// Whether <paramref name="value" /> is written the way this machine keeps it - a choice it offers, a number inside
	/// its range, a string within its length limits.
	/// </summary>
	public static bool IsLegal(BiosCatalogEntry entry, string value) => entry.Type switch
	{
		BiosSettingType.Enumeration => entry.PossibleValues.Contains(value, StringComparer.Ordinal),
		BiosSettingType.Integer => long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long number)
			&& (entry.LowerBound is not { } lower || number >= lower)
			&& (entry.UpperBound is not { } upper || number <= upper),
		BiosSettingType.String => value.Length >= (entry.MinLength ?? 0)
			&& (entry.MaxLength is not { } max || value.Length <= max),
		_ => false,
	};

	/// <summary>
	/// Whether two baseline names are the same handle. Case-blind and trimmed - "Tower"/"tower" is one baseline to a
	/// person, and two near-identical names is how one gets missed in a list.
	/// </summary>
	public static bool SameName(string a, string b) =>
		string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
