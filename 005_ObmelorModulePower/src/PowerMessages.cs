namespace Obmelor.Module.Power;

/// <summary>
/// The module's message-type names and <c>/api/module/msg/power/{type}</c> segments. They
/// are the wire contract with the agent, so they have to match <c>PowerMessages.cs</c> exactly.
///
/// Server to agent: <c>status</c> asks for current power; <c>apply</c> sets the policy.
/// Agent to server: <c>status.result</c> reports it; <c>apply-result</c> reports an apply's
/// outcome. There is deliberately no agent-started message.
/// </summary>
public static class PowerMessages
{
    /// <summary>
    /// The module segment in the message route.
    /// </summary>
    public const string ModuleId = "power";

    /// <summary>
    /// Server to agent: ask for current values.
    /// </summary>
    public const string Status = "status";
    /// <summary>
    /// Agent to server: reply to status.
    /// </summary>
    public const string StatusResult = "status.result";
    /// <summary>
    /// Server to agent: set the effective policy.
    /// </summary>
    public const string Apply = "apply";
    /// <summary>
    /// Agent to server: outcome of an apply; uses a hyphen, unlike status.result.
    /// </summary>
    public const string ApplyResult = "apply-result";
}
