namespace Obmelor.Module.Bios;

/// <summary>
///     Wire contract for the BIOS Guardian agent message. Protocol §9.
/// </summary>
public static class BiosMessages
{
    /// <summary>
    /// The module id these message names are scoped to.
    /// </summary>
    public const string ModuleId = "bios";

    /// <summary>Server → agent: collect the BIOS now.</summary>
    public const string Collect = "collect";

    /// <summary>Agent → server: the BIOS compliance report.</summary>
    public const string CollectResult = "collect.result";

    /// <summary>Server → agent: write these settings to the firmware. Protocol §9.8.</summary>
    public const string Apply = "apply";

    /// <summary>Agent → server: what each requested setting came back as.</summary>
    public const string ApplyResult = "apply.result";

    /// <summary>Server → agent: set or remove the BIOS password. Protocol §9.10.</summary>
    public const string Password = "password";

    /// <summary>Agent → server: whether the password actually changed.</summary>
    public const string PasswordResult = "password.result";
}
