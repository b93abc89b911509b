using System.Security.Cryptography;
using System.Xml;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;
using Obmelor.Shared.Shortcuts;
using Microsoft.Extensions.Logging;

namespace Obmelor.Module.Shortcuts;

/// <summary>Administers shortcut policies beside the module's own route.</summary>
// This service edits the policies, their items, icons and targeting rows. It
// validates every request before anything is stored, writes one audit row per
// change and publishes a targeting event so the affected Agents get their set
// again. The endpoint file stays thin; the validation lives here so it cannot
// drift between the UI and the API.
public sealed class ShortcutsService : IShortcutsService
{
    /// <summary>
    /// 262144 bytes is 256 KB, the cap on one uploaded icon that Detect enforces before it looks at
    /// the content.
    /// </summary>
    public const int MaxIconBytes = 262144;
    /// <summary>
    /// 2097152 bytes is 2 MB, summed over the distinct icons that one policy's items reference, so
    /// eight icons at the single-icon cap fill it exactly.
    /// </summary>
    public const int MaxIconBytesPerPolicy = 2097152;
    private const string FullPathDenied = "Items with a full path need the shortcuts.fullpath permission.";

    private readonly IShortcutsPolicyStore store;
    private readonly IShortcutsSettingsStore settings;
    private readonly IShortcutsIconStore icons;
    private readonly IModuleHost host;
    private readonly IModuleMessageSender sender;
    private readonly IAuditProvider audit;
    private readonly ILogger<ShortcutsService> logger;
    private readonly IEventPublisher? events;

    // The event publisher is optional; without one no targeting event is published.
    public ShortcutsService(
        IShortcutsPolicyStore store,
        IShortcutsSettingsStore settings,
        IShortcutsIconStore icons,
        IModuleHost host,
        IModuleMessageSender sender,
        IAuditProvider audit,
        ILogger<ShortcutsService> logger,
        IEventPublisher? events = null)
    {
        this.store = store;
        this.settings = settings;
        this.icons = icons;
        this.host = host;
        this.sender = sender;
        this.audit = audit;
        this.logger = logger;
        this.events = events;
    }

    // Publishes that the shortcut targeting changed. A null agentId means the
    // change is not limited to one Agent.
    private ValueTask ChangedAsync(Guid? agentId = null) =>
        events?.PublishAsync(new ShortcutsTargetingChangedEvent(DateTime.Now, agentId))
        ?? ValueTask.CompletedTask;

    /// <summary>
    /// Only an Agent row whose key parses as a guid names one Agent; every other row gives null, so
    /// its change is published as not limited to one Agent.
    /// </summary>
    private static Guid? TargetedAgent(ShortcutAssignment a) =>
        a.TargetKind == ShortcutTargetKind.Agent && Guid.TryParse(a.TargetKey, out Guid id) ? id : null;

    // ---- settings ----

    /// <summary>Saves the enforcement and lease settings; an unchanged request stores nothing.</summary>
    public async Task<ShortcutsSettings> SaveSettingsAsync(
        ShortcutsSettingsRequest request, string user, CancellationToken ct)
    {
        string? problem = ShortcutsRules.Check(request);
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(request));
        }

        ShortcutsSettings current = await settings.GetAsync(ct);
        ShortcutsSettings next = new(
            request.EnforcementEnabled ?? current.EnforcementEnabled,
            request.LeaseDays ?? current.LeaseDays);
        // Settings compare by value, so a request whose fields are null or equal to the stored
        // ones writes nothing, audits nothing and publishes no event.
        if (next == current)
        {
            return current;
        }
        await settings.SetAsync(next, ct);

        // A change of enforcement is logged as a warning as well as audited.
        if (next.EnforcementEnabled != current.EnforcementEnabled)
        {
            logger.LogWarning(
                "Shortcuts enforcement turned {State} by {User}",
                next.EnforcementEnabled ? "ON" : "OFF",
                ShortcutsAudit.OneLine(user, 100));
        }
        await AuditAsync(ShortcutsAudit.Settings(current, next, user), ct);
        await ChangedAsync();
        return next;
    }

    // ---- policies ----

    /// <summary>Creates a policy; nothing is published until it is targeted.</summary>
    public async Task<ShortcutPolicyRecord> CreatePolicyAsync(
        ShortcutPolicyRequest request, string user, CancellationToken ct)
    {
        string? problem = ShortcutsRules.Check(request);
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(request));
        }
        // No changed event is published here, because a new policy has no targeting rows yet.
        ShortcutPolicyRecord created = await store.CreatePolicyAsync(request, user, DateTime.Now, ct);
        await AuditAsync(ShortcutsAudit.Policy("Create", created, user), ct);
        return created;
    }

    /// <summary>Edits one policy; null when it does not exist.</summary>
    public async Task<ShortcutPolicyRecord?> UpdatePolicyAsync(
        long id, ShortcutPolicyRequest request, string user, CancellationToken ct)
    {
        string? problem = ShortcutsRules.Check(request);
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(request));
        }
        ShortcutPolicyRecord? updated = await store.UpdatePolicyAsync(id, request, user, DateTime.Now, ct);
        if (updated is null)
        {
            return null;
        }
        await AuditAsync(ShortcutsAudit.Policy("Update", updated, user), ct);
        await ChangedAsync();
        return updated;
    }

    /// <summary>
    /// Deletes one policy. A caller that may not manage a full path
    /// (<paramref name="mayFullPath"/> false) is refused a policy that places one.
    /// The audit row names the targeting rows that went with it.
    /// </summary>
    public async Task<bool> DeletePolicyAsync(
        long id, string user, bool mayFullPath, CancellationToken ct)
    {
        ShortcutPolicyRecord? policy = await store.GetPolicyAsync(id, ct);
        if (policy is null)
        {
            return false;
        }
        // Any single full-path item in the policy is enough to refuse the whole delete to a caller
        // without the permission.
        if (!mayFullPath && policy.Items.Any(i => i.Location == ShortcutLocation.FullPath))
        {
            throw new ShortcutsForbiddenException(FullPathDenied);
        }
        // The targeting rows are collected before the delete because they go with the policy, and
        // afterwards they can no longer be read for the audit row.
        IReadOnlyList<ShortcutAssignment> all = await store.GetAssignmentsAsync(ct);
        List<ShortcutAssignment> cascaded = all.Where(a => a.PolicyId == id).ToList();

        if (!await store.DeletePolicyAsync(id, ct))
        {
            return false;
        }
        await AuditAsync(ShortcutsAudit.Policy("Delete", policy, user, cascaded), ct);
        await ChangedAsync();
        return true;
    }

    // ---- items ----

    /// <summary>
    /// Adds an item to a policy; null when the policy does not exist. A request
    /// that would place a full path is refused without the permission.
    /// </summary>
    public async Task<ShortcutItemRecord?> CreateItemAsync(
        long policyId, ShortcutItemRequest request, string user, bool mayFullPath, CancellationToken ct)
    {
        ShortcutPolicyRecord? policy = await store.GetPolicyAsync(policyId, ct);
        if (policy is null)
        {
            return null;
        }
        // The request is normalised before both the gate and the checks, so a whitespace-padded
        // hash or subfolder is judged in the form that will be stored.
        request = Normalized(request)!;
        GateFullPath(before: null, after: request, mayFullPath);
        // The limit is checked against the items read above, so two concurrent adds can each pass
        // it at 199.
        if (policy.Items.Count >= 200)
        {
            throw new ArgumentException("A policy holds at most 200 items.", nameof(request));
        }
        await ThrowIfInvalidAsync(policy, null, request, ct);

        // A null result here means the policy was deleted between the read above
        // and this write; it is answered like any policy that no longer exists.
        ShortcutItemRecord? created = await store.CreateItemAsync(policyId, request, user, DateTime.Now, ct);
        if (created is null)
        {
            return null;
        }
        await AuditAsync(ShortcutsAudit.Item("Create", policy, null, created, user), ct);
        await ChangedAsync();
        return created;
    }

    /// <summary>
    /// Edits an item; the request replaces it. Without the permission neither
    /// the item as it was nor the edited item may place a full path.
    /// </summary>
    public async Task<ShortcutItemRecord?> UpdateItemAsync(
        long policyId, long itemId, ShortcutItemRequest request, string user, bool mayFullPath, CancellationToken ct)
    {
        ShortcutPolicyRecord? policy = await store.GetPolicyAsync(policyId, ct);
        // The item must belong to this policy; an id that exists only in another policy answers
        // null like a missing one.
        ShortcutItemRecord? before = policy?.Items.FirstOrDefault(i => i.Id == itemId);
        if (policy is null || before is null)
        {
            return null;
        }
        request = Normalized(request)!;
        // The stored item is checked as well as the request, so a caller without the permission
        // can neither move an item off a full path nor onto one.
        GateFullPath(before, request, mayFullPath);
        await ThrowIfInvalidAsync(policy, itemId, request, ct);
        // The item can go between the read above and this write. A null here
        // answers like any item that does not exist in this policy, and the
        // audit row and the changed event are skipped.
        ShortcutItemRecord? updated = await store.UpdateItemAsync(policyId, itemId, request, user, DateTime.Now, ct);
        if (updated is null)
        {
            return null;
        }
        await AuditAsync(ShortcutsAudit.Item("Update", policy, before, updated, user), ct);
        await ChangedAsync();
        return updated;
    }

    /// <summary>Deletes an item from a policy.</summary>
    public async Task<bool> DeleteItemAsync(
        long policyId, long itemId, string user, bool mayFullPath, CancellationToken ct)
    {
        ShortcutPolicyRecord? policy = await store.GetPolicyAsync(policyId, ct);
        ShortcutItemRecord? before = policy?.Items.FirstOrDefault(i => i.Id == itemId);
        if (before is null)
        {
            return false;
        }
        // Deleting a full-path item is gated like creating one: without the
        // permission full-path rows cannot be reached at all, not even to remove one.
        GateFullPath(before, null, mayFullPath);
        if (!await store.DeleteItemAsync(policyId, itemId, user, DateTime.Now, ct))
        {
            return false;
        }
        // The policy cannot be null here, because a found item means a found policy.
        await AuditAsync(ShortcutsAudit.Item("Delete", policy!, before, null, user), ct);
        await ChangedAsync();
        return true;
    }

    private static void GateFullPath(ShortcutItemRecord? before, ShortcutItemRequest? after, bool mayFullPath)
    {
        if (mayFullPath)
        {
            return;
        }
        if (before?.Location == ShortcutLocation.FullPath || after?.Location == ShortcutLocation.FullPath)
        {
            throw new ShortcutsForbiddenException(FullPathDenied);
        }
    }

    /// <summary>
    /// Blank optional fields become null, the icon hash is lowercased to match the lowercase hex
    /// the upload stores under, and slashes at either end of the subfolder are stripped, so
    /// "/Tools\\" is stored as "Tools".
    /// </summary>
    private static ShortcutItemRequest? Normalized(ShortcutItemRequest? r) => r is null
        ? null
        : r with
        {
            Name = (r.Name ?? "").Trim(),
            IconSha256 = string.IsNullOrWhiteSpace(r.IconSha256) ? null : r.IconSha256.Trim().ToLowerInvariant(),
            Hotkey = string.IsNullOrWhiteSpace(r.Hotkey) ? null : r.Hotkey.Trim(),
            SubFolder = string.IsNullOrWhiteSpace(r.SubFolder) ? "" : r.SubFolder.Trim().Trim('\\', '/'),
        };

    // The hotkeys are checked against the other items of the same policy, here
    // rather than only in the editor, so an API caller cannot save a broken set.
    private async Task ThrowIfInvalidAsync(
        ShortcutPolicyRecord policy, long? itemId, ShortcutItemRequest request, CancellationToken ct)
    {
        string? problem = ShortcutsRules.Check(request);
        if (problem is not null)
        {
            throw new ArgumentException(problem, nameof(request));
        }
        List<ShortcutItemRequest> others = policy.Items
            .Where(i => i.Id != itemId).Select(ShortcutItemRequest.From).ToList();
        string? exclusive = ShortcutsRules.CheckHotkeys(others.Append(request));
        if (exclusive is not null)
        {
            throw new ArgumentException(exclusive, nameof(request));
        }
        if (request.IconSha256 is { } sha)
        {
            (ShortcutIconInfo icon, _) = await icons.GetAsync(sha, ct)
                ?? throw new ArgumentException("No such icon - upload it first (POST api/shortcuts/icons).", nameof(request));
            // Which format an Os takes: .ico on Windows, .png/.svg on Linux and macOS.
            if (!(request.Os == ShortcutOs.Windows ? new[] { ShortcutIconFormat.Ico }
                  : new[] { ShortcutIconFormat.Png, ShortcutIconFormat.Svg }).Contains(icon.Format))
            {
                throw new ArgumentException(
                    request.Os == ShortcutOs.Windows
                        ? "A Windows shortcut icon must be an .ico (IconLocation does not take PNG)."
                        : $"A {(request.Os == ShortcutOs.MacOs ? "macOS" : "Linux")} shortcut icon must be a .png or .svg.", nameof(request));
            }
            // The policy's byte budget, summed over its distinct icons - an icon
            // used by several items is counted once.
            List<string?> shas = others.Select(o => o.IconSha256).Append(sha).Distinct().Where(s => s is not null).ToList();
            long total = 0;
            foreach (string? s in shas)
            {
                (ShortcutIconInfo Info, byte[] Bytes)? got = await icons.GetAsync(s!, ct);
                // A hash whose icon is no longer stored counts as zero bytes.
                total += got?.Info.SizeBytes ?? 0;
            }
            if (total > MaxIconBytesPerPolicy)
            {
                throw new ArgumentException("A policy may carry at most 2 MB of icons.", nameof(request));
            }
        }
    }

    /// <summary>
    /// Validates an upload (<see cref="ShortcutsIconRules"/>) and stores it under
    /// its own hash. An upload of bytes already stored is not audited again.
    /// </summary>
    public async Task<ShortcutIconInfo> UploadIconAsync(
        byte[] content, string fileName, string user, CancellationToken ct)
    {
        ShortcutIconFormat? format = ShortcutsIconRules.Detect(content, out string? problem);
        if (format is null)
        {
            throw new ArgumentException(problem!, nameof(content));
        }
        // The lowercase hex SHA-256 is the store key, so the same bytes uploaded twice map to one
        // icon row.
        string sha = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        // The existence check runs before the save so that only a first upload writes an audit
        // row.
        bool existed = await icons.GetAsync(sha, ct) is not null;
        ShortcutIconInfo info = await icons.SaveAsync(sha, format.Value, content, user, DateTime.Now, ct);
        if (!existed)
        {
            await AuditAsync(ShortcutsAudit.Icon(info, fileName, user), ct);
        }
        return info;
    }

    // ---- targeting ----

    /// <summary>
    /// Adds a targeting row for an existing policy. An Agent key is stored in its
    /// canonical form; a collection key must name an existing collection.
    /// </summary>
    public async Task<ShortcutAssignment> CreateAssignmentAsync(
        ShortcutAssignmentRequest request, string user, CancellationToken ct)
    {
        // Enum.IsDefined rejects a kind cast from an out-of-range number.
        if (request is null || string.IsNullOrWhiteSpace(request.TargetKey)
            || !Enum.IsDefined(request.TargetKind))
        {
            throw new ArgumentException("A policyId, targetKind and targetKey are required.", nameof(request));
        }
        string key = request.TargetKey.Trim();
        // Control characters are refused so that a key cannot break a log or an audit line.
        if (key.Length > 200 || key.Any(char.IsControl))
        {
            throw new ArgumentException("The target key must be at most 200 characters, on one line.", nameof(request));
        }
        // An Agent target is canonicalised to its lowercase guid form, so one
        // Agent's row cannot be stored twice under two spellings.
        if (request.TargetKind == ShortcutTargetKind.Agent)
        {
            if (!Guid.TryParse(key, out Guid agentId))
            {
                throw new ArgumentException("An Agent target key must be the agent id.", nameof(request));
            }
            // Guid.ToString gives the lowercase hyphenated form whatever spelling came in.
            key = agentId.ToString();
        }
        else if (request.TargetKind == ShortcutTargetKind.Collection
                 && await host.GetAgentGroupMembersAsync(ModuleAgentGroupKind.Collection, key, ct) is null)
        {
            throw new ArgumentException("No such collection.", nameof(request));
        }
        // The policy is looked up after the key checks, so a malformed key is reported before a
        // missing policy.
        ShortcutPolicyRecord? policy = await store.GetPolicyAsync(request.PolicyId, ct);
        if (policy is null)
        {
            throw new ArgumentException("No such shortcut policy.", nameof(request));
        }
        ShortcutAssignment created = await store.CreateAssignmentAsync(request with { TargetKey = key }, ct);
        await AuditAsync(ShortcutsAudit.Assignment("Create", created, policy.Name, user), ct);
        await ChangedAsync(TargetedAgent(created));
        return created;
    }

    /// <summary>Removes a targeting row; false when it does not exist.</summary>
    public async Task<bool> DeleteAssignmentAsync(long id, string user, CancellationToken ct)
    {
        IReadOnlyList<ShortcutAssignment> before = await store.GetAssignmentsAsync(ct);
        ShortcutAssignment? assignment = before.FirstOrDefault(a => a.Id == id);
        // The row is read first because the audit row and the targeted Agent both need its
        // contents after the delete.
        if (assignment is null || !await store.DeleteAssignmentAsync(id, ct))
        {
            return false;
        }
        // The policy name may be null when the policy is gone; the audit row is still written.
        ShortcutPolicyRecord? p = await store.GetPolicyAsync(assignment.PolicyId, ct);
        await AuditAsync(ShortcutsAudit.Assignment("Delete", assignment, p?.Name, user), ct);
        await ChangedAsync(TargetedAgent(assignment));
        return true;
    }

    /// <summary>Stores a new order of the targeting rows; at most 10,000 ids.</summary>
    public async Task<bool> ReorderAsync(IReadOnlyList<long> assignmentIds, string user, CancellationToken ct)
    {
        // More than 10,000 ids is refused without a call to the store and answers false, the same
        // as a rejected order.
        if (assignmentIds.Count > 10_000 || !await store.ReorderAsync(assignmentIds, ct))
        {
            return false;
        }
        await AuditAsync(ShortcutsAudit.Reordered(assignmentIds, user), ct);
        await ChangedAsync();
        return true;
    }

    // ---- live status ----

    /// <summary>
    /// Asks one Agent for its status now, through the module's own outbound queue.
    /// False while the module is blocked or when the message could not be sent.
    /// </summary>
    public async Task<bool> RequestStatusAsync(Guid agentId, string user, CancellationToken ct)
    {
        if (host.IsModuleBlocked("shortcuts"))
        {
            return false;
        }
        bool sent = await sender.SendToAgentAsync(agentId, new ModuleMessage(
            "shortcuts",
            "status",
            Guid.NewGuid().ToString(),
            "{}"), ct);
        if (sent)
        {
            await AuditAsync(ShortcutsAudit.StatusRequested(agentId, user), ct);
        }
        return sent;
    }

    // ---- audit ----

    // None of these writes may fail a change that otherwise succeeded, so a write
    // failure is logged here rather than thrown.
    private async Task AuditAsync(AuditEvent row, CancellationToken ct)
    {
        try
        {
            await audit.LogAsync(row, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Shortcuts: the {EventType} audit row could not be written", row.EventType);
        }
    }
}

/// <summary>Validation for an uploaded icon.</summary>
// An icon is an .ico or a .png by its magic bytes, or an SVG by its root element.
// An SVG is XML a desktop or a browser may execute, so it is read with DTDs
// ignored and no resolver, and refused when it holds a script, a foreignObject
// or a reference off the file itself.
public static class ShortcutsIconRules
{
    private static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Returns the icon's format, or null with <paramref name="problem"/> naming
    /// why the content cannot be stored as an icon.
    /// </summary>
    public static ShortcutIconFormat? Detect(byte[]? content, out string? problem)
    {
        // The empty string is a placeholder that every rejecting path overwrites; a successful
        // return leaves it as it is.
        problem = "";
        if (content is null || content.Length == 0)
        {
            problem = "The icon file is empty.";
            return null;
        }
        if (content.Length > ShortcutsService.MaxIconBytes)
        {
            problem = "An icon may be at most 256 KB.";
            return null;
        }
        // ICO is detected from four leading header bytes alone; this check is exact, with no
        // tolerance for variants.
        if (content.Length >= 4 && content[0] == 0 && content[1] == 0 && content[2] == 1 && content[3] == 0)
        {
            return ShortcutIconFormat.Ico;
        }
        if (content.AsSpan().StartsWith(Png))
        {
            return ShortcutIconFormat.Png;
        }

        // The BOM and leading whitespace are trimmed so that a prolog after them still parses as
        // XML.
        string text = System.Text.Encoding.UTF8.GetString(content).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (IsSvg(text))
        {
            // A scripting element, an event-handler attribute, an embedded document
            // or any reference off the file itself is refused; only a same-document
            // reference (href="#id") is kept.
            if (text.Contains("<script", StringComparison.OrdinalIgnoreCase)
                || text.Contains("<foreignObject", StringComparison.OrdinalIgnoreCase)
                || ExternalHref(text)
                || ActiveContent(text))
            {
                problem = "An SVG icon may not contain scripts, foreignObject or external links.";
                return null;
            }
            return ShortcutIconFormat.Svg;
        }
        problem = "An icon must be an .ico (Windows) or a .png / .svg (Linux).";
        return null;
    }

    // An XmlReader with DTDs ignored and no resolver, so a hostile file cannot
    // entity-expand or reach out over the network.
    private static bool IsSvg(string? text)
    {
        try
        {
            System.IO.StringReader reader = new(text ?? "");
            XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using XmlReader xml = XmlReader.Create(reader, settings);
            while (xml.Read())
            {
                if (xml.NodeType == XmlNodeType.Element)
                {
                    // Only the first element counts: the root must be svg, matched by local name
                    // whatever its prefix.
                    return xml.LocalName == "svg";
                }
            }
        }
        catch (System.Xml.XmlException)
        {
            // Not XML at all.
        }
        return false;
    }

    // Walks every element and attribute of the document: a script or
    // foreignObject element, an on* event-handler attribute, an href that is not
    // a same-document reference or a javascript: value counts as active content.
    // A document that cannot be read to its end is counted as well.
    private static bool ActiveContent(string text)
    {
        try
        {
            XmlReaderSettings settings = new() { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using XmlReader xml = XmlReader.Create(new System.IO.StringReader(text), settings);
            while (xml.Read())
            {
                if (xml.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                if (xml.LocalName.Equals("script", StringComparison.OrdinalIgnoreCase)
                    || xml.LocalName.Equals("foreignObject", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                while (xml.MoveToNextAttribute())
                {
                    string name = xml.LocalName;
                    string value = xml.Value.Trim();
                    if (name.StartsWith("on", StringComparison.OrdinalIgnoreCase)
                        || (name.Equals("href", StringComparison.OrdinalIgnoreCase) && !value.StartsWith('#'))
                        || value.Contains("javascript:", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
        }
        catch (System.Xml.XmlException)
        {
            // A parse failure partway through is treated as active content, because the rest of
            // the document was not inspected.
            return true;
        }
        return false;
    }

    private static bool ExternalHref(string text)
    {
        // A URL reference that is not to the file itself (href="#...") points
        // somewhere the icon cannot be - and may be a link to fetch at load.
        foreach (string quote in new[] { "href=\"", "href='" })
        {
            int at = 0;
            while ((at = text.IndexOf(quote, at, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                at += quote.Length;
                // An href value that ends right at the end of the text is not counted here; the
                // reader's walk still sees it.
                if (at < text.Length && text[at] != '#')
                {
                    return true;
                }
            }
        }
        return false;
    }
}
