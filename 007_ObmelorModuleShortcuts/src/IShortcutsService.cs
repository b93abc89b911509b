namespace Obmelor.Module.Shortcuts;

/// <summary>
/// The administration of shortcut policies shared by the API, the UI and the MCP tools. Throws
/// <see cref="ArgumentException"/> for a refused request, <see cref="ShortcutsForbiddenException"/>
/// for a full-path item without the permission and <see cref="ShortcutsDuplicatePolicyNameException"/>
/// for a name already taken.
/// </summary>
public interface IShortcutsService
{
    Task<ShortcutsSettings> SaveSettingsAsync(ShortcutsSettingsRequest request, string user, CancellationToken ct);
    Task<ShortcutPolicyRecord> CreatePolicyAsync(ShortcutPolicyRequest request, string user, CancellationToken ct);
    Task<ShortcutPolicyRecord?> UpdatePolicyAsync(long id, ShortcutPolicyRequest request, string user, CancellationToken ct);
    Task<bool> DeletePolicyAsync(long id, string user, bool mayFullPath, CancellationToken ct);
    Task<ShortcutItemRecord?> CreateItemAsync(long policyId, ShortcutItemRequest request, string user, bool mayFullPath, CancellationToken ct);
    Task<ShortcutItemRecord?> UpdateItemAsync(long policyId, long itemId, ShortcutItemRequest request, string user, bool mayFullPath, CancellationToken ct);
    Task<bool> DeleteItemAsync(long policyId, long itemId, string user, bool mayFullPath, CancellationToken ct);
    Task<ShortcutIconInfo> UploadIconAsync(byte[] content, string fileName, string user, CancellationToken ct);
    Task<ShortcutAssignment> CreateAssignmentAsync(ShortcutAssignmentRequest request, string user, CancellationToken ct);
    Task<bool> DeleteAssignmentAsync(long id, string user, CancellationToken ct);
    Task<bool> ReorderAsync(IReadOnlyList<long> assignmentIds, string user, CancellationToken ct);
    Task<bool> RequestStatusAsync(Guid agentId, string user, CancellationToken ct);
}
