/*
 * An empty component class with no members or rendering of its own.
 */
using Microsoft.AspNetCore.Components;

namespace Obmelor.Module.Bios;

public class _Imports : ComponentBase
{
}
