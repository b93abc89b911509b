using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obmelor.Audit.Abstractions;

/// <summary>
/// Represents an audit event that can be logged and forwarded to a SIEM system.
/// This class is designed to be serialized to various formats (JSON, CEF, Syslog, etc.)
/// </summary>
public class AuditEvent
{
    /// <summary>
    /// Version of the audit event schema. Increment when making breaking changes to the event structure.
    /// </summary>
    public const string SchemaVersion = "1.0";

    /// <summary>
    /// Unique identifier for this audit event instance.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Timestamp when the event occurred (local time).
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;

    /// <summary>
    /// Gets the timestamp in UTC format for serialization and log forwarding.
    /// </summary>
    public DateTime TimestampUtc => Timestamp.ToUniversalTime();

    /// <summary>
    /// The type/category of event (e.g., "LoginSuccess", "LoginFailure", "AgentRegistered", "DeploymentExecuted").
    /// </summary>
    public string EventType { get; set; } = string.Empty;

    /// <summary>
    /// Severity level of the event.
    /// </summary>
    public AuditSeverity Severity { get; set; } = AuditSeverity.Information;

    /// <summary>
    /// Host/server where the event originated.
    /// </summary>
    public string HostName { get; set; } = Environment.MachineName;

    /// <summary>
    /// Application name for filtering in SIEM systems.
    /// </summary>
    public string ApplicationName { get; set; } = "Obmelor";

    /// <summary>
    /// Correlation ID for tracing related events across services.
    /// </summary>
    public string? CorrelationId { get; set; }

    /// <summary>
    /// Session ID if the event is associated with a user session.
    /// </summary>
    public string? SessionId { get; set; }

    /// <summary>
    /// Username of the user who triggered the event (if applicable).
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// IP address of the client that triggered the event (if applicable).
    /// </summary>
    public string? IpAddress { get; set; }

    /// <summary>
    /// Agent ID if the event is agent-related.
    /// </summary>
    public Guid? AgentId { get; set; }

    /// <summary>
    /// Agent hostname if the event is agent-related.
    /// </summary>
    public string? AgentHostname { get; set; }

    /// <summary>
    /// Resource type affected by the event (e.g., "User", "Agent", "Deployment", "Command").
    /// </summary>
    public string? ResourceType { get; set; }

    /// <summary>
    /// Resource identifier affected by the event.
    /// </summary>
    public string? ResourceId { get; set; }

    /// <summary>
    /// Action performed (e.g., "Create", "Update", "Delete", "Execute", "Login", "Logout").
    /// </summary>
    public string? Action { get; set; }

    /// <summary>
    /// Description of the event for human readability.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Whether the operation was successful.
    /// </summary>
    public bool Success { get; set; } = true;

    /// <summary>
    /// Error message if the operation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Previous value before the change (for change tracking events).
    /// </summary>
    public string? OldValue { get; set; }

    /// <summary>
    /// New value after the change (for change tracking events).
    /// </summary>
    public string? NewValue { get; set; }

    /// <summary>
    /// Additional metadata as JSON.
    /// </summary>
    public string? Metadata { get; set; }

    /// <summary>
    /// Formatted timestamp for log output (yyyy/MM/dd HH:mm:ss).
    /// </summary>
    public string FormattedTimestamp => Timestamp.ToString("yyyy/MM/dd HH:mm:ss");

    /// <summary>
    /// ISO 8601 timestamp in UTC for log forwarding systems (e.g., CEF, Syslog).
    /// </summary>
    public string FormattedTimestampUtc => TimestampUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

    /// <summary>
    /// Gets the syslog severity value based on the event severity.
    /// </summary>
    public int SyslogSeverity => Severity switch
    {
        AuditSeverity.Debug => 7, // Debug
        AuditSeverity.Information => 6, // Informational
        AuditSeverity.Warning => 4, // Warning
        AuditSeverity.Error => 3, // Error
        AuditSeverity.Critical => 2, // Critical
        _ => 6
    };

    /// <summary>
    /// Gets the CEF (Common Event Format) severity value.
    /// </summary>
    public int CefSeverity => Severity switch
    {
        AuditSeverity.Debug => 1,
        AuditSeverity.Information => 3,
        AuditSeverity.Warning => 5,
        AuditSeverity.Error => 7,
        AuditSeverity.Critical => 10,
        _ => 3
    };

    /// <summary>
    /// Creates a login attempt audit event.
    /// </summary>
    /// <param name="username">The username that attempted to log in.</param>
    /// <param name="ipAddress">The IP address of the client.</param>
    /// <param name="success">Whether the login succeeded.</param>
    /// <param name="errorMessage">Error message if failed.</param>
    /// <returns>An audit event for the login attempt.</returns>
    public static AuditEvent LoginAttempt(string username, string ipAddress, bool success, string? errorMessage = null)
    {
        // A failed login is raised to Warning, which maps to syslog 4 and CEF 5.
        return new AuditEvent
        {
            EventType = success ? "LoginSuccess" : "LoginFailure",
            Severity = success ? AuditSeverity.Information : AuditSeverity.Warning,
            Username = username,
            IpAddress = ipAddress,
            ResourceType = "User",
            ResourceId = username,
            Action = "Login",
            Description = success
                ? $"User '{username}' logged in successfully"
                : $"Failed login attempt for user '{username}'",
            Success = success,
            ErrorMessage = errorMessage
        };
    }

    /// <summary>
    /// Creates a logout audit event.
    /// </summary>
    /// <param name="username">The username that logged out.</param>
    /// <param name="ipAddress">The IP address of the client.</param>
    /// <param name="reason">Optional reason for logout (e.g., "user_initiated", "timeout", "forced").</param>
    /// <returns>An audit event for logout.</returns>
    public static AuditEvent Logout(string username, string ipAddress, string? reason = null)
    {
        // An empty reason is treated the same as none, in both the text and the metadata.
        var description = string.IsNullOrEmpty(reason)
            ? $"User '{username}' logged out"
            : $"User '{username}' logged out ({reason})";

        return new AuditEvent
        {
            EventType = "Logout",
            Severity = AuditSeverity.Information,
            Username = username,
            IpAddress = ipAddress,
            ResourceType = "User",
            ResourceId = username,
            Action = "Logout",
            Description = description,
            Metadata = !string.IsNullOrEmpty(reason) ? $"{{\"reason\":\"{EscapeJson(reason)}\"}}" : null
        };
    }

    /// <summary>
    /// Creates an agent registration audit event.
    /// </summary>
    /// <param name="agentId">The registered agent ID.</param>
    /// <param name="hostname">The agent hostname.</param>
    /// <param name="username">The user who created the registration token.</param>
    /// <returns>An audit event for the agent registration.</returns>
    public static AuditEvent AgentRegistered(Guid agentId, string hostname, string? username = null)
    {
        return new AuditEvent
        {
            EventType = "AgentRegistered",
            Severity = AuditSeverity.Information,
            Username = username,
            AgentId = agentId,
            AgentHostname = hostname,
            ResourceType = "Agent",
            ResourceId = agentId.ToString(),
            Action = "Register",
            Description = $"Agent '{hostname}' registered with ID {agentId}"
        };
    }

    /// <summary>
    /// Creates an agent registration audit event using the presented enrollment/registration token and client IP.
    /// </summary>
    /// <param name="agentId">The registered agent ID.</param>
    /// <param name="hostname">The agent hostname.</param>
    /// <param name="username">The user who created the registration token.</param>
    /// <param name="ipAddress">The IP address of the registering client.</param>
    /// <param name="registrationTokenId">The presented enrollment/registration token ID.</param>
    /// <param name="registrationTokenDescription">The enrollment/registration token description.</param>
    /// <returns>An audit event for the agent registration.</returns>
    public static AuditEvent AgentRegistered(
        Guid agentId,
        string hostname,
        string? username,
        string? ipAddress,
        Guid? registrationTokenId,
        string? registrationTokenDescription)
    {
        // Building on the base overload keeps EventType, ResourceType, Action and Description
        // identical between the two forms, and this overload then adds to them.
        var auditEvent = AgentRegistered(agentId, hostname, username);
        auditEvent.IpAddress = ipAddress;

        // A blank or whitespace-only description leaves the text unchanged, although it still goes
        // into Metadata as given.
        if (!string.IsNullOrWhiteSpace(registrationTokenDescription))
        {
            auditEvent.Description += $" using registration token '{registrationTokenDescription}'";
        }

        // Both keys are always written, and a missing token id or description serializes as JSON
        // null. Consumers can therefore rely on the keys existing.
        auditEvent.Metadata = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["registrationTokenId"] = registrationTokenId,
            ["registrationTokenDescription"] = registrationTokenDescription
        });

        return auditEvent;
    }

    /// <summary>
    /// Creates an audit event for an agent registration (enrollment) attempt that was refused
    /// because its enrollment token was unusable — revoked, expired, already consumed by a
    /// different agent, or not recognised at all.
    /// </summary>
    public static AuditEvent AgentRegistrationFailed(
        string? ipAddress,
        string? hostname,
        string reason,
        Guid? registrationTokenId,
        int suppressedAttempts = 0)
    {
        // reason is always present. Token id and suppressed count are added only when they carry
        // information, so absent keys mean "not known" or "none".
        var metadata = new Dictionary<string, object?>
        {
            ["reason"] = reason
        };
        if (registrationTokenId.HasValue)
        {
            metadata["registrationTokenId"] = registrationTokenId;
        }

        // Zero or negative counts are omitted from both the metadata and the description.
        if (suppressedAttempts > 0)
        {
            metadata["suppressedAttempts"] = suppressedAttempts;
        }

        // ResourceId is null when no token id was presented, so CEF cs2 and syslog resourceId are
        // left out for that event.
        return new AuditEvent
        {
            EventType = "AgentRegistrationFailed",
            Severity = AuditSeverity.Warning,
            IpAddress = ipAddress,
            AgentHostname = hostname,
            ResourceType = "RegistrationToken",
            ResourceId = registrationTokenId?.ToString(),
            Action = "Register",
            Description =
                $"Agent enrollment refused for '{hostname}' from {ipAddress ?? "unknown"}: {reason}" +
                (suppressedAttempts > 0
                    ? $" ({suppressedAttempts} further refusals from this address since the previous row were counted, not recorded individually)"
                    : ""),
            Success = false,
            ErrorMessage = reason,
            Metadata = JsonSerializer.Serialize(metadata)
        };
    }

    /// <summary>
    /// Creates an audit event for an attempt to enroll as an agent identity that already exists,
    /// refused because the caller could not prove that identity (not signed with its agent certificate).
    /// </summary>
    /// <remarks>
    /// Records which agent identity was claimed, from which address, under which enrollment token.
    /// </remarks>
    public static AuditEvent AgentIdentityClaimRefused(
        string? ipAddress,
        string? hostname,
        Guid claimedAgentId,
        Guid? registrationTokenId,
        string? registrationTokenDescription,
        string detail)
    {
        // The reason string equals the ErrorMessage set below, so rules can match either field.
        // This shares the EventType AgentRegistrationFailed with token refusals and is told apart
        // by ResourceType Agent and ErrorMessage IdentityUnproven.
        var metadata = new Dictionary<string, object?>
        {
            ["reason"] = "IdentityUnproven",
            ["claimedAgentId"] = claimedAgentId,
            ["detail"] = detail
        };

        if (registrationTokenId.HasValue)
        {
            metadata["registrationTokenId"] = registrationTokenId;
        }

        // Unlike the null-or-whitespace test in AgentRegistered, an empty description is still
        // recorded here.
        if (registrationTokenDescription is not null)
        {
            metadata["registrationTokenDescription"] = registrationTokenDescription;
        }

        return new AuditEvent
        {
            EventType = "AgentRegistrationFailed",
            Severity = AuditSeverity.Warning,
            IpAddress = ipAddress,
            AgentId = claimedAgentId,
            AgentHostname = hostname,
            ResourceType = "Agent",
            ResourceId = claimedAgentId.ToString(),
            Action = "Register",
            Description =
                $"Registration as existing agent {claimedAgentId} refused for '{hostname}' from {ipAddress ?? "unknown"}: {detail}",
            Success = false,
            ErrorMessage = "IdentityUnproven",
            Metadata = JsonSerializer.Serialize(metadata)
        };
    }

    /// <summary>
    /// Creates a deployment execution audit event.
    /// </summary>
    /// <param name="deploymentId">The deployment ID.</param>
    /// <param name="deploymentName">The deployment name.</param>
    /// <param name="agentId">The agent that executed the deployment.</param>
    /// <param name="agentHostname">The agent hostname.</param>
    /// <param name="success">Whether the deployment succeeded.</param>
    /// <param name="errorMessage">Error message if failed.</param>
    /// <returns>An audit event for the deployment execution.</returns>
    public static AuditEvent DeploymentExecuted(
        string deploymentId,
        string deploymentName,
        Guid agentId,
        string agentHostname,
        bool success,
        string? errorMessage = null)
    {
        // A failed deployment is Error, which maps to syslog 3 and CEF 7. Success stays
        // Information.
        return new AuditEvent
        {
            EventType = "DeploymentExecuted",
            Severity = success ? AuditSeverity.Information : AuditSeverity.Error,
            AgentId = agentId,
            AgentHostname = agentHostname,
            ResourceType = "Deployment",
            ResourceId = deploymentId,
            Action = "Execute",
            Description = success
                ? $"Deployment '{deploymentName}' executed successfully on '{agentHostname}'"
                : $"Deployment '{deploymentName}' failed on '{agentHostname}'",
            Success = success,
            ErrorMessage = errorMessage
        };
    }

    /// <summary>
    /// Creates a command execution audit event.
    /// </summary>
    /// <param name="commandId">The command ID.</param>
    /// <param name="agentId">The agent that executed the command.</param>
    /// <param name="agentHostname">The agent hostname.</param>
    /// <param name="success">Whether the command succeeded.</param>
    /// <param name="errorMessage">Error message if failed.</param>
    /// <returns>An audit event for the command execution.</returns>
    public static AuditEvent CommandExecuted(
        string commandId,
        Guid agentId,
        string agentHostname,
        bool success,
        string? errorMessage = null)
    {
        return new AuditEvent
        {
            EventType = "CommandExecuted",
            Severity = success ? AuditSeverity.Information : AuditSeverity.Error,
            AgentId = agentId,
            AgentHostname = agentHostname,
            ResourceType = "Command",
            ResourceId = commandId,
            Action = "Execute",
            Description = success
                ? $"Command executed successfully on '{agentHostname}'"
                : $"Command execution failed on '{agentHostname}'",
            Success = success,
            ErrorMessage = errorMessage
        };
    }

    /// <summary>
    /// Creates an audit event for command cancellation.
    /// </summary>
    /// <param name="commandId">The command ID that was cancelled.</param>
    /// <param name="commandText">The command text that was cancelled.</param>
    /// <param name="cancelledBy">The user who cancelled the command.</param>
    /// <param name="ipAddress">The IP address of the user.</param>
    /// <returns>An audit event for the command cancellation.</returns>
    public static AuditEvent CommandCancelled(
        string commandId,
        string commandText,
        string cancelledBy,
        string? ipAddress = null)
    {
        return new AuditEvent
        {
            EventType = "CommandCancelled",
            Severity = AuditSeverity.Information,
            Username = cancelledBy,
            IpAddress = ipAddress,
            ResourceType = "Command",
            ResourceId = commandId,
            Action = "Cancel",
            Description = $"Command '{commandText}' cancelled by '{cancelledBy}'"
        };
    }

    /// <summary>
    /// Creates a scheduled job audit event.
    /// </summary>
    /// <param name="jobId">The scheduled job ID.</param>
    /// <param name="jobName">The scheduled job name.</param>
    /// <param name="action">The action performed (e.g., "Create", "Update", "Delete", "Enable", "Disable").</param>
    /// <param name="username">The user who performed the action.</param>
    /// <param name="ipAddress">The IP address of the user.</param>
    /// <param name="oldValue">The old value before the change (for updates).</param>
    /// <param name="newValue">The new value after the change (for updates).</param>
    /// <returns>An audit event for the scheduled job change.</returns>
    public static AuditEvent ScheduledJobChanged(
        string jobId,
        string jobName,
        string action,
        string username,
        string? ipAddress = null,
        string? oldValue = null,
        string? newValue = null)
    {
        // Action appears unchanged in Action and lowered in the description, for example "Disable"
        // gives "was disable by".
        return new AuditEvent
        {
            // The event type is the family with the action's past-tense verb, as AuditEventTypes names them.
            EventType = AuditEventTypes.Compose(AuditEventTypes.Families.ScheduledJob, action switch
            {
                "Create" => "Created", "Update" => "Updated", "Delete" => "Deleted",
                "Enable" => "Resumed", "Disable" => "Paused", _ => action
            }),
            Severity = AuditSeverity.Information,
            Username = username,
            IpAddress = ipAddress,
            ResourceType = "ScheduledJob",
            ResourceId = jobId,
            Action = action,
            Description = $"Scheduled job '{jobName}' was {action.ToLower()} by '{username}'",
            OldValue = oldValue,
            NewValue = newValue
        };
    }

    /// <summary>
    /// Creates a scheduled job execution audit event.
    /// </summary>
    /// <param name="jobId">The scheduled job ID.</param>
    /// <param name="jobName">The scheduled job name.</param>
    /// <param name="success">Whether the job executed successfully.</param>
    /// <param name="errorMessage">Error message if failed.</param>
    /// <returns>An audit event for the scheduled job execution.</returns>
    public static AuditEvent ScheduledJobExecuted(
        string jobId,
        string jobName,
        bool success,
        string? errorMessage = null,
        int? agentCount = null,
        int? successCount = null,
        int? failureCount = null)
    {
        // Counts appear in the text only when agentCount is above zero. A missing successCount
        // defaults to agentCount and a missing failureCount defaults to 0. For example, agentCount
        // 5 with the other two null gives "Affected: 5 agents, Success: 5, Failed: 0". Zero or
        // null agentCount both give the plain success sentence.
        var description = success
            ? agentCount.HasValue && agentCount > 0
                ? $"Scheduled job '{jobName}' executed successfully. Affected: {agentCount} agents, Success: {successCount ?? agentCount}, Failed: {failureCount ?? 0}"
                : agentCount.HasValue && agentCount == 0
                    ? $"Scheduled job '{jobName}' executed successfully"
                    : $"Scheduled job '{jobName}' executed successfully"
            : $"Scheduled job '{jobName}' execution failed";

        // Include agent counts in metadata
        string? metadata = null;
        // Metadata stays null when no count is given. Keys keep the fixed order agentCount,
        // successCount, failureCount, and plain integers need no escaping. For example, agentCount
        // 5 and failureCount 1 give {"agentCount":5,"failureCount":1}.
        if (agentCount.HasValue || successCount.HasValue || failureCount.HasValue)
        {
            var parts = new List<string>();
            if (agentCount.HasValue) parts.Add($"\"agentCount\":{agentCount}");
            if (successCount.HasValue) parts.Add($"\"successCount\":{successCount}");
            if (failureCount.HasValue) parts.Add($"\"failureCount\":{failureCount}");
            metadata = "{" + string.Join(",", parts) + "}";
        }

        return new AuditEvent
        {
            EventType = "ScheduledJobExecuted",
            Severity = success ? AuditSeverity.Information : AuditSeverity.Error,
            ResourceType = "ScheduledJob",
            ResourceId = jobId,
            Action = "Execute",
            Description = description,
            Success = success,
            ErrorMessage = errorMessage,
            Metadata = metadata
        };
    }

    /// <summary>
    /// Creates a settings changed audit event.
    /// </summary>
    /// <param name="settingKey">The setting key that was changed.</param>
    /// <param name="oldValue">The old value.</param>
    /// <param name="newValue">The new value.</param>
    /// <param name="username">The user who changed the setting.</param>
    /// <param name="ipAddress">The IP address of the user.</param>
    /// <returns>An audit event for the setting change.</returns>
    public static AuditEvent SettingsChanged(
        string settingKey,
        string? oldValue,
        string? newValue,
        string username,
        string? ipAddress = null)
    {
        return new AuditEvent
        {
            EventType = "SettingsChanged",
            Severity = AuditSeverity.Information,
            Username = username,
            IpAddress = ipAddress,
            ResourceType = "Settings",
            ResourceId = settingKey,
            Action = "Update",
            Description = $"Setting '{settingKey}' changed by '{username}'",
            OldValue = oldValue,
            NewValue = newValue
        };
    }

    /// <summary>
    /// Creates a Content-Security-Policy violation audit event.
    /// This is used to detect external script injection attempts.
    /// </summary>
    /// <param name="documentUri">The URI of the document that violated CSP.</param>
    /// <param name="violatedDirective">The CSP directive that was violated.</param>
    /// <param name="blockedUri">The URI that was blocked (if any).</param>
    /// <param name="ipAddress">The IP address of the client.</param>
    /// <param name="sourceFile">The source file where the violation occurred.</param>
    /// <param name="lineNumber">The line number where the violation occurred.</param>
    /// <param name="isExternalAttack">Whether this is a suspected external attack.</param>
    /// <returns>An audit event for the CSP violation.</returns>
    public static AuditEvent CspViolation(
        string documentUri,
        string violatedDirective,
        string? blockedUri,
        string ipAddress,
        string? sourceFile = null,
        int? lineNumber = null,
        bool isExternalAttack = false)
    {
        // Critical maps to syslog 2 and CEF 10, and Warning maps to syslog 4 and CEF 5.
        var severity = isExternalAttack ? AuditSeverity.Critical : AuditSeverity.Warning;
        var description = isExternalAttack
            ? $"SECURITY ALERT: External script injection attempt blocked. Blocked URI: {blockedUri ?? "unknown"}"
            : $"CSP violation: {violatedDirective} on {documentUri}";

        // Include detailed CSP violation info in metadata
        var metadataParts = new List<string>
        {
            $"\"documentUri\":\"{EscapeJson(documentUri)}\"",
            $"\"violatedDirective\":\"{EscapeJson(violatedDirective)}\""
        };
        // Empty strings are omitted just like null, so the key appears only with real content.
        if (!string.IsNullOrEmpty(blockedUri))
        {
            metadataParts.Add($"\"blockedUri\":\"{EscapeJson(blockedUri)}\"");
        }

        if (!string.IsNullOrEmpty(sourceFile))
        {
            metadataParts.Add($"\"sourceFile\":\"{EscapeJson(sourceFile)}\"");
        }

        if (lineNumber.HasValue)
        {
            // The line number is written as a bare JSON number, not a quoted string.
            metadataParts.Add($"\"lineNumber\":{lineNumber}");
        }

        // bool.ToString gives "True" or "False", so it is lowered to form a valid JSON literal.
        metadataParts.Add($"\"isExternalAttack\":{isExternalAttack.ToString().ToLower()}");

        // The separate event type lets monitoring rules select suspected attacks without parsing
        // metadata.
        return new AuditEvent
        {
            EventType = isExternalAttack ? "CspViolationAttack" : "CspViolation",
            Severity = severity,
            IpAddress = ipAddress,
            ResourceType = "Security",
            ResourceId = documentUri,
            Action = "Block",
            Description = description,
            Success = true, // CSP blocks content, so a violation is a blocked attack
            Metadata = "{" + string.Join(",", metadataParts) + "}"
        };
    }

    /// <summary>
    /// Escapes JSON string for safe embedding.
    /// </summary>
    private static string EscapeJson(string value)
    {
        // Null or empty input yields an empty string, so callers can embed the result directly.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Backslash is replaced first so the escapes added afterwards are not doubled. The result
        // is meant to sit between quotes in hand-built JSON.
        return value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\n", "\\n")
            .Replace("\r", "\\r")
            .Replace("\t", "\\t");
    }

    /// <summary>
    /// Converts the audit event to CEF (Common Event Format) for SIEM systems.
    /// CEF is widely supported by Splunk, ArcSight, QRadar, and other SIEM platforms.
    /// </summary>
    /// <returns>A CEF-formatted string representation of the event.</returns>
    public string ToCefFormat()
    {
        // CEF Header: CEF:Version|Device Vendor|Device Product|Device Version|Device Event ID|Name|Severity|Extension
        var extensions = new List<string>
        {
            $"rt={FormattedTimestampUtc}",
            $"dvchost={EscapeCef(HostName)}",
            $"msg={EscapeCef(Description)}",
            $"outcome={(Success ? "success" : "failure")}"
        };

        // Each optional extension is added only when it has a value, so a receiver never sees an
        // empty key such as suser=.
        if (!string.IsNullOrEmpty(Username))
        {
            extensions.Add($"suser={EscapeCef(Username)}");
        }

        if (!string.IsNullOrEmpty(IpAddress))
        {
            extensions.Add($"src={EscapeCef(IpAddress)}");
        }

        if (!string.IsNullOrEmpty(ResourceType))
        {
            extensions.Add($"cs1={EscapeCef(ResourceType)}");
        }

        if (!string.IsNullOrEmpty(ResourceId))
        {
            extensions.Add($"cs2={EscapeCef(ResourceId)}");
        }

        if (!string.IsNullOrEmpty(Action))
        {
            extensions.Add($"act={EscapeCef(Action)}");
        }

        if (!string.IsNullOrEmpty(CorrelationId))
        {
            extensions.Add($"cn1={EscapeCef(CorrelationId)}");
        }

        if (!string.IsNullOrEmpty(SessionId))
        {
            extensions.Add($"cn2={EscapeCef(SessionId)}");
        }

        if (AgentId.HasValue)
        {
            // A Guid prints as hex digits and hyphens only, so it needs no CEF escaping.
            extensions.Add($"cs3={AgentId}");
        }

        if (!string.IsNullOrEmpty(AgentHostname))
        {
            extensions.Add($"cs4={EscapeCef(AgentHostname)}");
        }

        // Description is carried twice, once in the header Name field and once as msg. CefSeverity
        // uses the 0-10 CEF scale, so Warning gives 5 and Critical gives 10.
        return $"CEF:0|Obmelor|{ApplicationName}|{AuditEvent.SchemaVersion}|{EventType}|{EscapeCef(Description)}|{CefSeverity}|{string.Join(" ", extensions)}";
    }

    /// <summary>
    /// Converts the audit event to RFC 3164 compliant Syslog message format.
    /// This is the traditional format used by Linux syslog and many SIEM systems.
    /// </summary>
    /// <param name="facility">Syslog facility (default: local0 = 16).</param>
    /// <returns>A Syslog-formatted string following RFC 3164.</returns>
    public string ToRfc3164Format(int facility = 16)
    {
        // RFC 3164 Syslog Format:
        // <PRI>MMM dd HH:mm:ss HOSTNAME APP-NAME: MESSAGE
        // PRI = facility * 8 + SyslogSeverity

        int priority = (facility * 8) + SyslogSeverity;
        // InvariantCulture keeps the month as an English abbreviation such as "Mar 05 14:03:09"
        // whatever the server culture. This is local Timestamp, not UTC. Priority example:
        // facility 16 with Warning (4) gives 16*8+4 = 132, written as <132>.
        string timestamp = Timestamp.ToString("MMM dd HH:mm:ss", CultureInfo.InvariantCulture);

        // Only line breaks are escaped here, because RFC 3164 content is free text and each record
        // must stay on one line.
        string appName = EscapeSyslogLine(ApplicationName);
        string hostName = EscapeSyslogLine(HostName);

        // Structured data for SIEM parsing
        string structuredMessage = $"[{EscapeSyslogLine(EventType)}] {EscapeSyslogLine(Description)}";
        if (!string.IsNullOrEmpty(Username))
        {
            structuredMessage += $" user={EscapeSyslogLine(Username)}";
        }

        // src is the client's address, written only when there is one.
        if (!string.IsNullOrEmpty(IpAddress))
        {
            structuredMessage += $" src={EscapeSyslogLine(IpAddress)}";
        }

        if (!string.IsNullOrEmpty(ResourceType))
        {
            structuredMessage += $" resourceType={EscapeSyslogLine(ResourceType)}";
        }

        if (!string.IsNullOrEmpty(ResourceId))
        {
            structuredMessage += $" resourceId={EscapeSyslogLine(ResourceId)}";
        }

        // outcome appears only on failure; a line without it means Success was true.
        if (!Success)
        {
            structuredMessage += " outcome=failure";
        }

        return $"<{priority}>{timestamp} {hostName} {appName}: {structuredMessage}";
    }

    /// <summary>
    /// Converts the audit event to syslog format (RFC 5424).
    /// This is a more structured format that includes timestamp, hostname, application name,
    /// and structured data for SIEM systems like Splunk, QRadar, and ArcSight.
    /// </summary>
    /// <param name="facility">Syslog facility (default: local0 = 16).</param>
    /// <returns>A syslog-formatted string.</returns>
    public string ToSyslogFormat(int facility = 16)
    {
        // Syslog format: <PRI>1 TIMESTAMP HOSTNAME APP-NAME - MSGID [STRUCTURED-DATA] MESSAGE
        // PRI = facility * 8 + syslog severity
        // Syslog severities: https://tools.ietf.org/html/rfc5424#section-6.2
        int priority = (facility * 8) + SyslogSeverity;

        // One SD-ELEMENT named obmelor@0 holds every field. Text values go through EscapeSyslog,
        // while Id, Success, SchemaVersion and AgentId are Guid, bool or constant values with no
        // quote, backslash or ']' in them. Optional parameters are left out entirely when null or
        // empty, never written as empty strings.
        var structuredData = $"[obmelor@0 eventType=\"{EscapeSyslog(EventType)}\" " +
                            $"eventId=\"{Id}\" " +
                            $"success=\"{Success}\" " +
                            $"schemaVersion=\"{AuditEvent.SchemaVersion}\"" +
                            (!string.IsNullOrEmpty(Username) ? $" user=\"{EscapeSyslog(Username)}\"" : "") +
                            (!string.IsNullOrEmpty(IpAddress) ? $" src=\"{EscapeSyslog(IpAddress)}\"" : "") +
                            (!string.IsNullOrEmpty(ResourceType) ? $" resourceType=\"{EscapeSyslog(ResourceType)}\"" : "") +
                            (!string.IsNullOrEmpty(ResourceId) ? $" resourceId=\"{EscapeSyslog(ResourceId)}\"" : "") +
                            (!string.IsNullOrEmpty(Action) ? $" action=\"{EscapeSyslog(Action)}\"" : "") +
                            (!string.IsNullOrEmpty(CorrelationId) ? $" correlationId=\"{EscapeSyslog(CorrelationId)}\"" : "") +
                            (!string.IsNullOrEmpty(SessionId) ? $" sessionId=\"{EscapeSyslog(SessionId)}\"" : "") +
                            (AgentId.HasValue ? $" agentId=\"{AgentId}\"" : "") +
                            (!string.IsNullOrEmpty(AgentHostname) ? $" agentHost=\"{EscapeSyslog(AgentHostname)}\"" : "") +
                            "]";

        // The event Id is the MSGID and is also repeated as eventId in the structured data. The
        // timestamp is UTC with milliseconds and a Z suffix, unlike RFC 3164, which uses local
        // time. Priority example: facility 16 with Error (3) gives <131>.
        return $"<{priority}>1 {FormattedTimestampUtc} {HostName} {ApplicationName} - {Id} {structuredData} {EscapeSyslog(Description)}";
    }

    /// <summary>
    /// Escapes CEF (Common Event Format) reserved characters.
    /// Reference: https://www.microfocus.com/documentation/arcsight/arcsight-smartconnectors-8.3/cef-implementation-standard/Content/Common%20Event%20Format.htm#How
    /// </summary>
    private static string EscapeCef(string? value)
    {
        // Null or empty yields an empty string, so optional fields never throw here.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Backslashes are doubled first, so the backslashes added by the later replacements are
        // not escaped again. A value of a|b=c becomes a\|b\=c.
        return value
            .Replace("\\", "\\\\")
            .Replace("|", "\\|")
            .Replace("=", "\\=")
            .Replace("\n", "\\n")
            .Replace("\r", "\\r");
    }

    /// <summary>
    /// Escapes syslog structured data parameter values.
    /// </summary>
    private static string EscapeSyslog(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Backslash goes first for the same reason as in EscapeCef. Quote, backslash and ']' must
        // be escaped inside an RFC 5424 PARAM-VALUE, or they would end the value or the SD-ELEMENT
        // early.
        return value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("]", "\\]")
            .Replace("\n", "\\n")
            .Replace("\r", "\\r");
    }

    /// <summary>
    /// Escapes line breaks so that a value stays on a single syslog line.
    /// </summary>
    private static string EscapeSyslogLine(string? value)
    {
        // Null or empty yields an empty string. Quotes and brackets are left alone because RFC
        // 3164 has no structured data.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value
            .Replace("\n", "\\n")
            .Replace("\r", "\\r");
    }
}
