namespace Obmelor.Shared.DTOs;

/// <summary>
/// DTO for setting RustDesk connection consent requirement
/// </summary>
public class SetRustDeskConsentRequestDto
{
    /// <summary>
    /// Whether to require user consent for RustDesk connections
    /// </summary>
    public bool? RequireConsent { get; set; }
}
