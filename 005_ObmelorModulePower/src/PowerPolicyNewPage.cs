using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace Obmelor.Module.Power;

/// <summary>
/// "New power profile" page: opens the policy editor without a policy id.
/// </summary>
[Authorize]
[Route("/policies/power/new")]
[Route("/settings/agent/power/new")]
public class PowerPolicyNewPage : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PowerPolicyEditorPage>(0);
        // A null PolicyId puts the editor in create mode; both routes reach the same editor.
        __builder.AddComponentParameter(1, "PolicyId", default(long?));
        __builder.CloseComponent();
    }
}
