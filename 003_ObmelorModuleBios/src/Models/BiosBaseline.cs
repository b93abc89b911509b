namespace Obmelor.Module.Bios.Models;

/// <summary>A stored baseline, with its settings.</summary>
/// <param name="Settings">vendor attribute name -> desired value.</param>
public sealed record BiosBaseline(
    Guid Id,
    string Name,
    string? Description,
    string Vendor,
    string ModelMatch,
    bool Enabled,
    IReadOnlyDictionary<string, string> Settings,
    DateTime CreatedAt,
    string CreatedBy,
    DateTime UpdatedAt,
    string UpdatedBy);

/// <summary>What an operator sends to create or change a baseline.</summary>
/// <param name="Settings">vendor attribute name -> desired value.</param>
public sealed record BiosBaselineRequest(
    string Name,
    string? Description,
    string Vendor,
    string ModelMatch,
    bool Enabled,
    IReadOnlyDictionary<string, string> Settings);

/// <summary>One reason a baseline will not save.</summary>
/// <param name="Setting">The offending vendor attribute, null for whole-record problems.</param>
public sealed record BiosBaselineProblem(string Error, string? Setting = null);
