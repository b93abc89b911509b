using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Obmelor.Module.Restart;

/// <summary>
/// Create a restart policy. A dedicated route that renders <c>RestartPolicyEditorPage</c> with
/// no <c>PolicyId</c>, so "/policies/restart/new" does not compete with the editor's
/// <c>{PolicyId:long}</c> route.
/// </summary>
[Authorize]
[Route("/policies/restart/new")]
public class RestartPolicyNewPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<RestartPolicyEditorPage>(0);
        // An explicit null PolicyId makes the editor open in create mode.
        builder.AddComponentParameter(1, "PolicyId", (long?)null);
        builder.CloseComponent();
    }
}
