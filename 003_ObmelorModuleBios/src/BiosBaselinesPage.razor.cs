using System.Text.Json;
using Obmelor.Module.Bios.Services.Interfaces;
using Obmelor.Module.Bios.Models;
using Obmelor.Module.Bios.Validation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Authorization;

namespace Obmelor.Module.Bios;

public partial class BiosBaselinesPage
{
}
