namespace Obmelor.Module.Abstractions;

/// <summary>
/// A component the module places in one of the host's UI slots.
/// </summary>
/// <param name="Slot">Slot name: <see cref="ModuleSlots.NavGroup"/>, "Policies.Summary" or "AgentDetails.Tab".</param>
/// <param name="ModuleId">Id of the contributing module.</param>
/// <param name="Title">Localization key of the title.</param>
/// <param name="ComponentType">Blazor component rendered in the slot.</param>
/// <param name="Permission">Permission the user must hold to see it; null means none.</param>
/// <param name="Order">Position among the slot's contributions, lowest first.</param>
public sealed record ModuleUiContribution(
    string Slot, string ModuleId, string Title, Type ComponentType, string? Permission, int Order)
{
    /// <summary>Icon name, e.g. "cpu".</summary>
    public string? Icon { get; init; }
}
