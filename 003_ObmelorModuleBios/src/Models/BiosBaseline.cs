namespace Obmelor.Module.Bios;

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
