/*
 * An empty component class in this namespace that only inherits ComponentBase.
 */
using Microsoft.AspNetCore.Components;

namespace Obmelor.Module.Power;

public class _Imports : ComponentBase
{
}
