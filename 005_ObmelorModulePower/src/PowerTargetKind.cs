using System.Text.Json.Serialization;

namespace Obmelor.Module.Power;

/// <summary>
/// What a <see cref="PowerAssignment"/> points at. The model is open to new kinds; these are the
/// ones wired to real data (D17).
/// </summary>
[JsonConverter(typeof(PowerEnumName<PowerTargetKind>))]
public enum PowerTargetKind
{
    /// <summary>Targets one host by its agent id, so it survives the host being renamed.</summary>
    Agent,
    /// <summary>Targets an agent collection by name.</summary>
    Collection,
    /// <summary>Targets a host tag by name.</summary>
    Tag,
}
