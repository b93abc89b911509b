/*
 * Drives the shortcut policies page. It reads the caller's name and permissions once, then loads
 * settings, policies, assignments, and the agents and groups the target pickers need. Each button
 * runs its change through ChangeAsync, which calls IShortcutsService, turns expected refusals into
 * toasts, logs anything else, and then reloads through LoadAsync. The page therefore shows what
 * the store holds whether or not the change succeeded. Form state lives in fields: _selected plus
 * the policy fields for the policy form, _item for the item editor, and _newPolicyId, _newKind and
 * _newKey for the assignment form.
 */
using Obmelor.Module.Abstractions;
using Obmelor.Server.Services;
using Obmelor.Shared.Shortcuts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Shortcuts;

/// <summary>
/// The Shortcuts policies page: the enforcement switch and lease, the policies with their items
/// (with icon upload), and the assignments in priority order. Every change goes through
/// <see cref="IShortcutsService"/>, so the page is refused exactly what the API is refused; a
/// refusal is shown as a toast in the service's own words.
/// </summary>
public partial class ShortcutsPoliciesTab : ComponentBase
{
    [Inject] private ILogger<ShortcutsPoliciesTab> Logger { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private IAuthorizationService Authorization { get; set; } = default!;
    [Inject] private ILocalizationService Localizer { get; set; } = default!;
    [Inject] private IModuleToasts Toasts { get; set; } = default!;
    [Inject] private IModuleHost Host { get; set; } = default!;
    [Inject] private IShortcutsService Service { get; set; } = default!;
    [Inject] private IShortcutsSettingsStore Settings { get; set; } = default!;
    [Inject] private IShortcutsPolicyStore Store { get; set; } = default!;

    private bool _loaded;
    private bool _canManage;
    private bool _canFullPath;
    /// <summary>
    /// Falls back to "unknown" when the identity has no name. It is passed to every service call as
    /// the acting user.
    /// </summary>
    private string _username = "unknown";
    private bool _enforcement;
    /// <summary>
    /// Shown only until OnInitializedAsync overwrites it with the stored lease.
    /// </summary>
    private int _leaseDays = 14;
    private IReadOnlyList<ShortcutPolicyRecord> _policies = [];
    private IReadOnlyList<ShortcutAssignment> _assignments = [];
    private IReadOnlyList<ModuleAgentInfo> _agents = [];
    private IReadOnlyList<ModuleAgentGroup> _groups = [];

    /// <summary>
    /// After each reload this is replaced by the freshly read record with the same Id, or null once
    /// that policy is gone.
    /// </summary>
    private ShortcutPolicyRecord? _selected;
    private string _policyName = "";
    private string? _policyDescription;
    private bool _policyEnabled = true;
    private ItemForm _item = new();

    /// <summary>
    /// 0 means there is no policy to offer in the assignment form.
    /// </summary>
    private long _newPolicyId;
    private ShortcutTargetKind _newKind;
    private string _newKey = "";

    protected override async Task OnInitializedAsync()
    {
        var auth = await AuthState.GetAuthenticationStateAsync();
        _username = auth.User.Identity?.Name ?? "unknown";
        _canManage = await ShortcutsAccess.CanManageAsync(Authorization, AuthState);
        // Both permissions are evaluated once per page instance. A change in the user's rights
        // shows only after the page is opened again.
        _canFullPath = await ShortcutsAccess.CanFullPathAsync(Authorization, AuthState);
        var settings = await Settings.GetAsync(CancellationToken.None);
        (_enforcement, _leaseDays) = (settings.EnforcementEnabled, settings.LeaseDays);
        await LoadAsync();
        // Set only after settings and lists have all loaded. An exception in between leaves it
        // false.
        _loaded = true;
    }

    private async Task LoadAsync()
    {
        _policies = await Store.GetPoliciesAsync(CancellationToken.None);
        _assignments = await Store.GetAssignmentsAsync(CancellationToken.None);
        // Re-finding by Id keeps the editor pointed at current data rather than at the record from
        // before the change.
        _selected = _selected is null ? null : _policies.FirstOrDefault(p => p.Id == _selected.Id);
        // Keeps the assignment picker valid. For example, if policy 7 was chosen and then deleted,
        // the picker moves to the first policy by name, or to 0 when none remain.
        if (_newPolicyId == 0 || _policies.All(p => p.Id != _newPolicyId))
        {
            _newPolicyId = _policies.FirstOrDefault()?.Id ?? 0;
        }
        // The target pickers offer the connected agents, the agents already targeted and the groups.
        var ids = Host.GetConnectedAgentIds().ToHashSet();
        // Agent keys that are not GUIDs map to Guid.Empty and are dropped. Such an assignment just
        // gets no hostname lookup.
        ids.UnionWith(_assignments.Where(a => a.TargetKind == ShortcutTargetKind.Agent)
            .Select(a => Guid.TryParse(a.TargetKey, out var id) ? id : Guid.Empty).Where(id => id != Guid.Empty));
        _agents = await Host.GetAgentsAsync(ids, CancellationToken.None);
        _groups = await Host.GetAgentGroupsAsync(CancellationToken.None);
    }

    /// <summary>
    /// Shows "#" plus the id, e.g. "#12", for a policy that is not in the loaded list.
    /// </summary>
    private string PolicyName(long id) => _policies.FirstOrDefault(p => p.Id == id)?.Name ?? "#" + id;

    /// <summary>
    /// Agent keys are compared with the GUID's default string form. Only Collection groups are
    /// looked up. On any miss, and for any other kind, the raw key is shown.
    /// </summary>
    private string TargetName(ShortcutAssignment a) => a.TargetKind switch
    {
        ShortcutTargetKind.Agent => _agents.FirstOrDefault(x => x.AgentId.ToString() == a.TargetKey)?.Hostname ?? a.TargetKey,
        ShortcutTargetKind.Collection => _groups.FirstOrDefault(g => g.Kind == ModuleAgentGroupKind.Collection && g.Key == a.TargetKey)?.Name ?? a.TargetKey,
        _ => a.TargetKey,
    };

    /// <summary>
    /// Passing null resets the form for a new policy, with Enabled defaulting to true. Either way
    /// the item editor is cleared.
    /// </summary>
    private void Select(ShortcutPolicyRecord? policy)
    {
        _selected = policy;
        _policyName = policy?.Name ?? "";
        _policyDescription = policy?.Description;
        _policyEnabled = policy?.Enabled ?? true;
        _item = new();
    }

    private void EditItem(ShortcutItemRecord? item) => _item = item is null ? new() : ItemForm.From(item);

    /// <summary>Runs one change; a refusal or failure is a toast, and the lists are read again either way.</summary>
    private async Task ChangeAsync(Func<Task> change, string doneKey)
    {
        try
        {
            await change();
            Toasts.ShowSuccess(Localizer[doneKey]);
        }
        catch (Exception ex) when (ex is ArgumentException or ShortcutsForbiddenException or ShortcutsDuplicatePolicyNameException)
        {
            // Expected refusals are shown in the service's words, with argument errors reworded
            // through ShortcutsRules.Problem. Other failures are logged and shown only as a
            // generic message.
            Toasts.ShowError(ex is ArgumentException argument ? ShortcutsRules.Problem(argument) : ex.Message);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Shortcuts: a change from the policies page failed");
            Toasts.ShowError(Localizer["Shortcuts.Error.Failed"]);
        }
        // Runs after success and failure alike, so lists and selection never lag behind the store.
        await LoadAsync();
    }

    private Task SaveSettingsAsync() => ChangeAsync(async () =>
    {
        // The form takes back the values the service returned, so it shows what was actually
        // stored.
        var saved = await Service.SaveSettingsAsync(new ShortcutsSettingsRequest(_enforcement, _leaseDays), _username, CancellationToken.None);
        (_enforcement, _leaseDays) = (saved.EnforcementEnabled, saved.LeaseDays);
    }, "Shortcuts.Settings.Saved");

    private Task SavePolicyAsync() => ChangeAsync(async () =>
    {
        var request = new ShortcutPolicyRequest { Name = _policyName, Description = _policyDescription, Enabled = _policyEnabled };
        // Creates when no policy is selected, otherwise updates the selected one. After a create,
        // Select(saved) makes the new policy current, so the next save is an update.
        var saved = _selected is null
            ? await Service.CreatePolicyAsync(request, _username, CancellationToken.None)
            : await Service.UpdatePolicyAsync(_selected.Id, request, _username, CancellationToken.None);
        // A null result (the policy vanished) leaves the form as the user typed it.
        if (saved is not null)
        {
            Select(saved);
        }
    }, "Shortcuts.Policies.Saved");

    private Task DeletePolicyAsync(ShortcutPolicyRecord policy) => ChangeAsync(async () =>
    {
        // Passes the caller's fullpath permission, so the service can weigh the policy's FullPath
        // items.
        await Service.DeletePolicyAsync(policy.Id, _username, _canFullPath, CancellationToken.None);
        if (_selected?.Id == policy.Id)
        {
            Select(null);
        }
    }, "Shortcuts.Policies.Deleted");

    private Task SaveItemAsync() => ChangeAsync(async () =>
    {
        // Relies on a policy being selected. If none is, the dereference throws and ChangeAsync's
        // catch-all logs it and shows the generic error.
        var policyId = _selected!.Id;
        var saved = _item.Id is { } itemId
            ? await Service.UpdateItemAsync(policyId, itemId, _item.ToRequest(), _username, _canFullPath, CancellationToken.None)
            : await Service.CreateItemAsync(policyId, _item.ToRequest(), _username, _canFullPath, CancellationToken.None);
        // The editor is cleared only when the service returned an item. On a null result the typed
        // values stay for another try.
        _item = saved is null ? _item : new();
    }, "Shortcuts.Items.Saved");

    private Task DeleteItemAsync(ShortcutItemRecord item) =>
        ChangeAsync(() => Service.DeleteItemAsync(item.PolicyId, item.Id, _username, _canFullPath, CancellationToken.None), "Shortcuts.Items.Deleted");

    /// <summary>Uploads the picked icon and names it in the item being edited.</summary>
    private Task UploadIconAsync(InputFileChangeEventArgs e) => ChangeAsync(async () =>
    {
        using var buffer = new MemoryStream();
        try
        {
            // OpenReadStream with a maximum throws IOException for a larger file. Rethrowing it as
            // ArgumentException makes ChangeAsync treat it as a refusal and show the text, rather
            // than logging a failure.
            await e.File.OpenReadStream(ShortcutsService.MaxIconBytes).CopyToAsync(buffer);
        }
        catch (IOException)
        {
            throw new ArgumentException("An icon may be at most 256 KB.");
        }
        var info = await Service.UploadIconAsync(buffer.ToArray(), e.File.Name, _username, CancellationToken.None);
        // Only the form gets the hash. The stored item keeps its old icon until SaveItemAsync
        // runs.
        _item.IconSha256 = info.Sha256;
    }, "Shortcuts.Icons.Uploaded");

    private Task AddAssignmentAsync() => ChangeAsync(async () =>
    {
        await Service.CreateAssignmentAsync(new ShortcutAssignmentRequest(_newPolicyId, _newKind, _newKey), _username, CancellationToken.None);
        // Cleared only on success, since an exception skips this line and the key stays for
        // correction.
        _newKey = "";
    }, "Shortcuts.Assignments.Saved");

    private Task DeleteAssignmentAsync(ShortcutAssignment a) =>
        ChangeAsync(() => Service.DeleteAssignmentAsync(a.Id, _username, CancellationToken.None), "Shortcuts.Assignments.Deleted");

    /// <summary>Swaps an assignment with its neighbour and stores the whole order.</summary>
    private Task MoveAsync(int index, int by) => ChangeAsync(async () =>
    {
        var ids = _assignments.Select(a => a.Id).ToList();
        (ids[index], ids[index + by]) = (ids[index + by], ids[index]);
        if (!await Service.ReorderAsync(ids, _username, CancellationToken.None))
        {
            // A refused order is raised as an ArgumentException so the localized text reaches the
            // toast.
            throw new ArgumentException(Localizer["Shortcuts.Assignments.ReorderRefused"]);
        }
    }, "Shortcuts.Assignments.Reordered");

    /// <summary>The item editor's fields, bound one by one and turned into a request on save.</summary>
    private sealed class ItemForm
    {
        /// <summary>
        /// Null for an item not yet stored, which makes SaveItemAsync create rather than update.
        /// </summary>
        public long? Id { get; set; }
        public bool Enabled { get; set; } = true;
        public ShortcutOs Os { get; set; }
        public ShortcutKind Kind { get; set; }
        public ShortcutAction Action { get; set; }
        public ShortcutScope Scope { get; set; }
        public ShortcutLocation Location { get; set; }
        public string Name { get; set; } = "";
        public string SubFolder { get; set; } = "";
        public string? FullPath { get; set; }
        public string Target { get; set; } = "";
        public string? Arguments { get; set; }
        public string? WorkingDirectory { get; set; }
        public string? Comment { get; set; }
        public string? IconSha256 { get; set; }
        public int? IconIndex { get; set; }
        public string? Hotkey { get; set; }
        /// <summary>
        /// Held as text so the picker can offer "" for no run style.
        /// </summary>
        public string RunStyle { get; set; } = "";
        public bool OnlyIfTargetExists { get; set; }
        public bool RemoveWhenNotApplied { get; set; } = true;
        public int? Ordinal { get; set; }

        /// <summary>
        /// A null run style becomes "", which ToRequest turns back into null.
        /// </summary>
        public static ItemForm From(ShortcutItemRecord r) => new()
        {
            Id = r.Id, Enabled = r.Enabled, Os = r.Os, Kind = r.Kind, Action = r.Action, Scope = r.Scope, Location = r.Location,
            Name = r.Name, SubFolder = r.SubFolder, FullPath = r.FullPath, Target = r.Target, Arguments = r.Arguments,
            WorkingDirectory = r.WorkingDirectory, Comment = r.Comment, IconSha256 = r.IconSha256, IconIndex = r.IconIndex,
            Hotkey = r.Hotkey, RunStyle = r.RunStyle?.ToString() ?? "", OnlyIfTargetExists = r.OnlyIfTargetExists,
            RemoveWhenNotApplied = r.RemoveWhenNotApplied, Ordinal = r.Ordinal,
        };

        /// <summary>
        /// FullPath is sent only when Location is FullPath, so a path typed before switching
        /// location is dropped. A RunStyle that does not parse, including "", is sent as null.
        /// </summary>
        public ShortcutItemRequest ToRequest() => new()
        {
            Enabled = Enabled, Os = Os, Kind = Kind, Action = Action, Scope = Scope, Location = Location, Name = Name,
            SubFolder = SubFolder, FullPath = Location == ShortcutLocation.FullPath ? FullPath : null, Target = Target,
            Arguments = Arguments, WorkingDirectory = WorkingDirectory, Comment = Comment, IconSha256 = IconSha256,
            IconIndex = IconIndex, Hotkey = Hotkey, RunStyle = Enum.TryParse<ShortcutRunStyle>(RunStyle, out var s) ? s : null,
            OnlyIfTargetExists = OnlyIfTargetExists, RemoveWhenNotApplied = RemoveWhenNotApplied, Ordinal = Ordinal,
        };
    }
}
