/*
 * Builds the audit row recorded once a power policy apply has been delivered to an agent. A single
 * static factory fills fixed event fields, a readable description with sanitized names, and a JSON
 * metadata blob. When no assignment was matched, the via clause is dropped and the assignment
 * metadata fields are null.
 */
namespace Obmelor.Module.Power;

using System;
using System.Text.Json;
using Obmelor.Audit.Abstractions;

internal static class PowerApplyAudit
{
    /// <summary>
    /// <c>power.apply-requested</c>: the enforcement apply was sent to the agent.
    /// </summary>
    public static AuditEvent Requested(
        Guid agentId,
        PowerPolicy policy,
        PowerMatchedAssignment? via,
        int settingCount,
        string? user)
    {
        var row = new AuditEvent
        {
            Username = user,
            Success = true,
            EventType = "power.apply-requested",
            Action = "Apply",
            ResourceType = "Agent",
            ResourceId = agentId.ToString(),
        };
        // Example: policy 'Lab', 4 settings out of a catalog of 10, assignment kind Group with key
        // 'east' at priority 2 gives "Sent power policy 'Lab' to the agent (4 of 10 settings
        // managed, via Group 'east' at priority 2)."
        row.Description = $"Sent power policy '{PowerController.Sanitize(policy.Name)}' to the agent " +
            $"({settingCount} of {PowerCatalog.All.Count} settings managed" +
            (via is not null
                ? $", via {via.TargetKind} '{PowerController.Sanitize(via.TargetKey)}' " +
                    $"at priority {via.Priority}"
                : string.Empty) + ").";
        // The metadata keeps the raw, unsanitized policy name and target key.
        row.Metadata = JsonSerializer.Serialize(
            new
            {
                agentId,
                policyId = policy.Id,
                policyName = policy.Name,
                settingCount,
                assignmentId = via?.Id,
                assignmentTargetKind = via?.TargetKind.ToString(),
                assignmentTargetKey = via?.TargetKey,
                assignmentPriority = via?.Priority,
            });
        return row;
    }
}
