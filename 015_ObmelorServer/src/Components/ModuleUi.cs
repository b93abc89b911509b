using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;
using Obmelor.Module.Abstractions;
using Obmelor.Server.Modules;
using Obmelor.Shared.Authorization;

namespace Obmelor.Server.Components;

/// <summary>
/// The modules' UI contributions the current user may see: one slot's, gated by each
/// contribution's permission and ordered by <see cref="ModuleUiContribution.Order"/>.
/// </summary>
public sealed class ModuleUi
{
    /// <summary>The slot of the Policies page's cards.</summary>
    public const string PoliciesSummarySlot = "Policies.Summary";

    /// <summary>The slot of the agent page's tabs.</summary>
    public const string AgentDetailsTabSlot = "AgentDetails.Tab";

    private readonly ModuleCatalog _catalog;
    private readonly AuthenticationStateProvider _authState;
    private readonly IAuthorizationService _authorization;

    public ModuleUi(ModuleCatalog catalog, AuthenticationStateProvider authState, IAuthorizationService authorization)
    {
        _catalog = catalog;
        _authState = authState;
        _authorization = authorization;
    }

    /// <summary>The slot of the policy pages in the navigation.</summary>
    public static string PoliciesNavSlot => ModuleSlots.NavGroup("policies");

    public async Task<IReadOnlyList<ModuleUiContribution>> ForSlotAsync(string slot)
    {
        var visible = new List<ModuleUiContribution>();
        foreach (var contribution in _catalog.Modules.SelectMany(m => m.GetUiContributions())
                     .Where(c => c.Slot == slot).OrderBy(c => c.Order))
        {
            if (contribution.Permission is null || await HoldsAsync(contribution.Permission))
                visible.Add(contribution);
        }
        return visible;
    }

    /// <summary>Whether the current user holds <paramref name="permission"/>.</summary>
    public async Task<bool> HoldsAsync(string permission)
    {
        var user = (await _authState.GetAuthenticationStateAsync()).User;
        return (await _authorization.AuthorizeAsync(user, PermissionPolicy.For(permission))).Succeeded;
    }
}
