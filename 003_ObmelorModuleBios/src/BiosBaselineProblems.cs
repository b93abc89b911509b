/*
 * Holds the error codes that a refused baseline save reports, and turns a BiosBaselineProblem into
 * the sentence shown to a user. The constants are the codes carried in BiosBaselineProblem.Error.
 * Explain matches those same strings and, for the three per-setting codes, names the setting
 * concerned from problem.Setting.
 */
namespace Obmelor.Module.Bios;

/// <summary>
/// Why a baseline was not saved, in the words the API names it with. The wording lives once, here.
/// </summary>
public static class BiosBaselineProblems
{
    /// <summary>
    /// Each constant's value is its own name, so the code sent back to a client and the string
    /// Explain matches are identical.
    /// </summary>
    public const string NameRequired = "NameRequired";
    public const string NameTooLong = "NameTooLong";
    public const string DescriptionTooLong = "DescriptionTooLong";
    public const string VendorRequired = "VendorRequired";
    public const string ModelMatchRequired = "ModelMatchRequired";
    public const string ModelMatchInvalid = "ModelMatchInvalid";
    public const string NoSettings = "NoSettings";
    public const string NoCatalogModel = "NoCatalogModel";
    /// <summary>
    /// UnknownAttribute, NotManageable and IllegalValue are the only codes whose message names the
    /// setting concerned.
    /// </summary>
    public const string UnknownAttribute = "UnknownAttribute";
    public const string NotManageable = "NotManageable";
    public const string IllegalValue = "IllegalValue";
    /// <summary>
    /// NameTaken is the one code the baselines controller answers with 409 Conflict rather than
    /// 400.
    /// </summary>
    public const string NameTaken = "NameTaken";

    /// <summary>
    /// Matches on the error string. A code no arm knows, including a null Error, gets the generic
    /// refusal. A null Setting in the per-setting arms interpolates as empty text, giving ''.
    /// </summary>
    public static string Explain(BiosBaselineProblem problem) => problem.Error switch
    {
        "NameRequired" => "A baseline needs a name.",
        "NameTooLong" => "The name is longer than 200 characters.",
        "DescriptionTooLong" =>
            "The description is longer than 500 characters.",
        "VendorRequired" => "A baseline needs a vendor, as bios_catalog lists it.",
        "ModelMatchRequired" =>
            "A baseline needs a model match: the exact model string, or a prefix ending in *.",
        "ModelMatchInvalid" => "The model match may contain one * and only at the end.",
        "NoSettings" => "A baseline needs at least one managed attribute.",
        "NoCatalogModel" =>
            "No catalogued model of this vendor matches the model match - the attribute names cannot be checked.",
        "UnknownAttribute" =>
            $"'{problem.Setting}' is not an attribute of any catalogued model this baseline matches.",
        "NotManageable" =>
            $"'{problem.Setting}' cannot be managed: it is read-only, an ordered list, or a value the agents withhold.",
        "IllegalValue" =>
            $"The desired value of '{problem.Setting}' is not one the firmware accepts.",
        "NameTaken" => "Another baseline already has this name.",
        _ => "The baseline was refused.",
    };
}
