using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;

namespace Obmelor.Module.Bios;

public partial class BiosStatusPage
{
}
