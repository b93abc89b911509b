namespace Obmelor.Audit.Abstractions;

/// <summary>
/// Canonical audit <see cref="AuditEvent.EventType"/> strings. These constants are the single
/// source for every event consumer (scanning, filtering, reporting and the UI filter).
/// Do not hand-roll free-text event-type literals at call sites — route new or changed
/// consumers through this registry to avoid stringly-typed drift. Plain constants (no enum,
/// no codec) so they compose cleanly with the "Prefix" + "Verb" naming convention.
/// </summary>
public static class AuditEventTypes
{
    /// <summary>
    /// Every public const string in this class is picked up by reflection into All, so adding one
    /// here is enough to list it. A const of another type or with non-public access is left out. A
    /// value declared under two names is listed once. Position in this file has no effect, because
    /// All and FilterOptions both sort by value.
    /// </summary>
    public const string LoginSuccess = "LoginSuccess";
    /// <summary>
    /// IsKnown and FilterOptions compare values ordinally. Changing a value rather than a member
    /// name makes events that carry the old string unknown to IsKnown. Those events then show only
    /// as observed filter options.
    /// </summary>
    public const string LoginFailure = "LoginFailure";
    public const string Logout = "Logout";

    public const string PasswordChanged = "PasswordChanged";
    public const string PasswordChangeFailed = "PasswordChangeFailed";
    public const string PasswordReset = "PasswordReset";

    public const string UserCreated = "UserCreated";
    public const string UserUpdated = "UserUpdated";
    public const string UserDeleted = "UserDeleted";
    public const string UserRoleChanged = "UserRoleChanged";
    public const string UserEnabled = "UserEnabled";
    public const string UserDisabled = "UserDisabled";

    public const string ProfileUpdated = "ProfileUpdated";
    public const string ProfileUpdateFailed = "ProfileUpdateFailed";

    public const string RolePermissionGranted = "RolePermissionGranted";
    public const string RolePermissionRevoked = "RolePermissionRevoked";

    public const string AgentRegistered = "AgentRegistered";
    public const string AgentRevoked = "AgentRevoked";
    public const string AgentDeleted = "AgentDeleted";
    public const string AgentUpdated = "AgentUpdated";
    public const string AgentTagsUpdated = "AgentTagsUpdated";
    public const string AgentMaintenanceChanged = "AgentMaintenanceChanged";
    public const string AgentMaintenanceEnabled = "AgentMaintenanceEnabled";
    public const string AgentMaintenanceDisabled = "AgentMaintenanceDisabled";
    public const string AgentUnattendedChanged = "AgentUnattendedChanged";
    public const string AgentRecordPolicyChanged = "AgentRecordPolicyChanged";
    public const string AgentRustDeskConsentChanged = "AgentRustDeskConsentChanged";
    // Operator-initiated agent actions. Recorded when the request is accepted, not when the
    // endpoint has run it.
    public const string InventoryRefreshRequested = "InventoryRefreshRequested";
    public const string AgentRestartRequested = "AgentRestartRequested";
    public const string AgentForeignResourceRefused = "AgentForeignResourceRefused";
    public const string AgentMessageRejected = "AgentMessageRejected";

    // Agent binaries, bundles and install scripts.
    public const string AgentBinaryUploaded = "AgentBinaryUploaded";
    public const string AgentBinaryDeleted = "AgentBinaryDeleted";
    public const string AgentBinaryActivated = "AgentBinaryActivated";
    public const string AgentBinaryDeactivated = "AgentBinaryDeactivated";
    public const string AgentBundleDownloaded = "AgentBundleDownloaded";
    public const string AgentInstallScriptGenerated = "AgentInstallScriptGenerated";

    // Agent update distribution and staged rollout.
    public const string AgentUpdatePushed = "AgentUpdatePushed";
    public const string AgentUpdatePushFailed = "AgentUpdatePushFailed";
    public const string AgentUpdateCompleted = "AgentUpdateCompleted";
    public const string AgentRolloutStarted = "AgentRolloutStarted";
    public const string AgentRolloutWaveStarted = "AgentRolloutWaveStarted";
    public const string AgentRolloutHalted = "AgentRolloutHalted";
    public const string AgentRolloutPaused = "AgentRolloutPaused";
    public const string AgentRolloutResumed = "AgentRolloutResumed";
    public const string AgentRolloutAborted = "AgentRolloutAborted";
    public const string AgentRolloutCompleted = "AgentRolloutCompleted";
    public const string AgentUpdateFailed = "AgentUpdateFailed";
    // Operator-authorised uninstall via a per-endpoint one-time code.
    public const string AgentUninstallCodeIssued = "AgentUninstallCodeIssued";
    public const string AgentUninstallCodeUsed = "AgentUninstallCodeUsed";
    public const string AgentTamperDetected = "AgentTamperDetected";
    public const string AgentRemovedUnexpectedly = "AgentRemovedUnexpectedly";
    // Operator-initiated local agent actions. Records the request, not client-side completion.
    public const string AgentLocalCheckInRequested = "AgentLocalCheckInRequested";
    public const string AgentLocalInventoryRequested = "AgentLocalInventoryRequested";
    public const string AgentLocalPolicyStatusRequested = "AgentLocalPolicyStatusRequested";
    public const string AgentLocalScanRequested = "AgentLocalScanRequested";
    public const string AgentLocalUpdateScanRequested = "AgentLocalUpdateScanRequested";
    public const string AgentLocalConnectivityTestRun = "AgentLocalConnectivityTestRun";
    public const string AgentLocalCertificateRefreshRequested = "AgentLocalCertificateRefreshRequested";
    public const string AgentLocalCacheCleared = "AgentLocalCacheCleared";
    public const string AgentMigrationStarted = "AgentMigrationStarted";
    public const string AgentMigrationStartFailed = "AgentMigrationStartFailed";
    public const string AgentRegistrationFailed = "AgentRegistrationFailed";

    // Family events (Deployment<Verb>, Command<Verb>, ScheduledJob<Verb>, Collection…,
    // Monitor…/Alert…). Compose a literal via Compose() with a <see cref="Families"/> prefix
    // so a verb change stays in this registry rather than at the call site.
    public const string DeploymentCreated = "DeploymentCreated";
    public const string DeploymentUpdated = "DeploymentUpdated";
    public const string DeploymentDeleted = "DeploymentDeleted";
    public const string DeploymentStarted = "DeploymentStarted";
    public const string DeploymentPaused = "DeploymentPaused";
    public const string DeploymentRetried = "DeploymentRetried";
    public const string DeploymentCancelled = "DeploymentCancelled";
    public const string DeploymentFailed = "DeploymentFailed";
    public const string DeploymentExecuted = "DeploymentExecuted";

    /// <summary>
    /// Compose(Families.Command, "Started") gives "CommandStarted", this family's form.
    /// </summary>
    public const string CommandCreated = "CommandCreated";
    public const string CommandStarted = "CommandStarted";
    public const string CommandExecuted = "CommandExecuted";
    public const string CommandRetried = "CommandRetried";
    public const string CommandCancelled = "CommandCancelled";
    public const string CommandDeleted = "CommandDeleted";
    public const string CommandFailed = "CommandFailed";

    /// <summary>
    /// Compose(Families.ScheduledJob, "Triggered") gives "ScheduledJobTriggered".
    /// ScheduledJobTriggeredManually is a separate value and is not matched by it under ordinal
    /// comparison.
    /// </summary>
    public const string ScheduledJobCreated = "ScheduledJobCreated";
    public const string ScheduledJobUpdated = "ScheduledJobUpdated";
    public const string ScheduledJobDeleted = "ScheduledJobDeleted";
    public const string ScheduledJobPaused = "ScheduledJobPaused";
    public const string ScheduledJobResumed = "ScheduledJobResumed";
    public const string ScheduledJobTriggered = "ScheduledJobTriggered";
    public const string ScheduledJobTriggeredManually = "ScheduledJobTriggeredManually";
    public const string ScheduledJobExecuted = "ScheduledJobExecuted";

    public const string CollectionCreated = "CollectionCreated";
    public const string CollectionUpdated = "CollectionUpdated";
    public const string CollectionDeleted = "CollectionDeleted";

    public const string ComplianceRuleCreated = "ComplianceRuleCreated";
    public const string ComplianceRuleUpdated = "ComplianceRuleUpdated";
    public const string ComplianceRuleDeleted = "ComplianceRuleDeleted";

    public const string ComplianceBaselineCreated = "ComplianceBaselineCreated";
    public const string ComplianceBaselineUpdated = "ComplianceBaselineUpdated";
    public const string ComplianceBaselineDeleted = "ComplianceBaselineDeleted";
    public const string ComplianceBaselineMembershipChanged = "ComplianceBaselineMembershipChanged";
    public const string BaselineAssignmentCreated = "BaselineAssignmentCreated";
    public const string BaselineAssignmentUpdated = "BaselineAssignmentUpdated";
    public const string BaselineAssignmentDeleted = "BaselineAssignmentDeleted";
    public const string ComplianceAutoRemediateActivated = "ComplianceAutoRemediateActivated";
    public const string ComplianceAutoRemediateDeactivated = "ComplianceAutoRemediateDeactivated";
    // On-demand evaluation dispatch for a selected endpoint set.
    public const string ComplianceEvaluateNow = "ComplianceEvaluateNow";
    // Outcome of an on-demand remediation.
    public const string ComplianceRemediationSucceeded = "ComplianceRemediationSucceeded";
    public const string ComplianceRemediationFailed = "ComplianceRemediationFailed";

    public const string TaggingRuleCreated = "TaggingRuleCreated";
    public const string TaggingRuleUpdated = "TaggingRuleUpdated";
    public const string TaggingRuleDeleted = "TaggingRuleDeleted";

    /// <summary>
    /// Compose(Families.Monitor, "Run") gives "MonitorRun", the same string as the constant below.
    /// </summary>
    public const string MonitorCreated = "MonitorCreated";
    public const string MonitorUpdated = "MonitorUpdated";
    public const string MonitorDeleted = "MonitorDeleted";
    public const string MonitorEnabled = "MonitorEnabled";
    public const string MonitorDisabled = "MonitorDisabled";
    public const string MonitorRun = "MonitorRun";
    public const string AlertLifecycle = "AlertLifecycle";
    public const string AlertDeleted = "AlertDeleted";

    // Stored remote-control credentials.
    public const string CredentialCreated = "CredentialCreated";
    public const string CredentialUpdated = "CredentialUpdated";
    public const string CredentialDeleted = "CredentialDeleted";
    public const string CredentialUsed = "CredentialUsed";
    public const string CredentialSecretRevealed = "CredentialSecretRevealed";

    // Machine tokens.
    public const string TokenCreated = "TokenCreated";
    public const string TokenRevoked = "TokenRevoked";
    public const string TokenDeleted = "TokenDeleted";

    // Agent PKI — root CA lifecycle.
    public const string CACreated = "CACreated";
    public const string CAExtended = "CAExtended";
    public const string CARegenerated = "CARegenerated";

    // Vault re-encryption under a new key.
    public const string VaultReencrypted = "VaultReencrypted";

    // Replacing the install secret — the value is never logged, only that it was replaced.
    public const string InstallSecretReplaced = "InstallSecretReplaced";

    // Per-user getting-started guide visibility.
    public const string GettingStartedGuideHidden = "GettingStartedGuideHidden";
    public const string GettingStartedGuideShown = "GettingStartedGuideShown";

    // Peer-to-peer settings replication. SettingsSyncPushed is the sender's outbound operation;
    // SettingsSyncApplied is the receiver's inbound application; SettingsSyncRejected is a
    // receiver refusal. Token lifecycle mirrors automation tokens.
    public const string SettingsSyncTokenCreated = "SettingsSyncTokenCreated";
    public const string SettingsSyncTokenRevoked = "SettingsSyncTokenRevoked";
    public const string SettingsSyncTokenDeleted = "SettingsSyncTokenDeleted";
    public const string SettingsSyncPeerCreated = "SettingsSyncPeerCreated";
    public const string SettingsSyncPeerUpdated = "SettingsSyncPeerUpdated";
    public const string SettingsSyncPeerDeleted = "SettingsSyncPeerDeleted";
    public const string SettingsSyncPushed = "SettingsSyncPushed";
    public const string SettingsSyncApplied = "SettingsSyncApplied";
    public const string SettingsSyncRejected = "SettingsSyncRejected";
    public const string SettingsSyncTrustedCaAdded = "SettingsSyncTrustedCaAdded";
    public const string SettingsSyncTrustedCaDeleted = "SettingsSyncTrustedCaDeleted";
    public const string SettingsSyncInstanceIdReplaced = "SettingsSyncInstanceIdReplaced";

    // API tokens for automation. Audit must never log the raw token value.
    public const string ApiTokenCreated = "ApiTokenCreated";
    public const string ApiTokenRevoked = "ApiTokenRevoked";
    public const string ApiTokenExpired = "ApiTokenExpired";
    public const string ApiTokenUsed = "ApiTokenUsed";
    public const string ApiTokenAuthFailed = "ApiTokenAuthFailed";
    public const string MetricsScrapeTokenGenerated = "MetricsScrapeTokenGenerated";
    public const string MetricsScrapeTokenRevoked = "MetricsScrapeTokenRevoked";

    // System and database health.
    public const string SystemHealthViewed = "SystemHealthViewed";
    public const string DatabaseHealthChecked = "DatabaseHealthChecked";
    public const string DatabaseForeignKeysFixed = "DatabaseForeignKeysFixed";

    // Scan/report definition management.
    public const string ScanDefinitionCreated = "ScanDefinitionCreated";
    public const string ScanDefinitionUpdated = "ScanDefinitionUpdated";
    public const string ScanDefinitionDeleted = "ScanDefinitionDeleted";

    public const string ReportDefinitionCreated = "ReportDefinitionCreated";
    public const string ReportDefinitionUpdated = "ReportDefinitionUpdated";
    public const string ReportDefinitionDeleted = "ReportDefinitionDeleted";

    // Outbound screen-share session lifecycle.
    public const string ScreenShareSessionStarted = "ScreenShareSessionStarted";
    public const string ScreenShareSessionEnded = "ScreenShareSessionEnded";
    public const string ScreenShareClipboardSynced = "ScreenShareClipboardSynced";

    // RustDesk remote control lifecycle.
    public const string RustDeskSessionStarted = "RustDeskSessionStarted";
    public const string RustDeskSessionEnded = "RustDeskSessionEnded";
    public const string RustDeskSessionDenied = "RustDeskSessionDenied";
    public const string RustDeskSessionReconnected = "RustDeskSessionReconnected";
    public const string RustDeskClipboardSynced = "RustDeskClipboardSynced";
    // Endpoint-reported RustDesk session activity.
    public const string RustDeskSessionActivity = "RustDeskSessionActivity";
    public const string RustDeskEndpointSessionStarted = "RustDeskEndpointSessionStarted";
    public const string RustDeskEndpointSessionEnded = "RustDeskEndpointSessionEnded";
    public const string RustDeskEndpointFileTransfer = "RustDeskEndpointFileTransfer";
    public const string RustDeskEndpointAlarm = "RustDeskEndpointAlarm";

    // Video relay credential provisioning.
    public const string RelayProvisioned = "RelayProvisioned";

    // Video stream requests and their verdict.
    public const string VideoStreamRequested = "VideoStreamRequested";
    public const string VideoStreamDenied = "VideoStreamDenied";

    // Session recording lifecycle and retrieval.
    public const string RecordingStarted = "RecordingStarted";
    public const string RecordingFinalized = "RecordingFinalized";
    public const string RecordingPartial = "RecordingPartial";
    public const string RecordingFailed = "RecordingFailed";
    public const string RecordingViewed = "RecordingViewed";
    public const string RecordingDownloaded = "RecordingDownloaded";
    public const string RecordingDeleted = "RecordingDeleted";
    // Operator purge of stored recording data.
    public const string RecordingPurged = "RecordingPurged";

    // RustDesk password and rotation settings.
    public const string RustDeskPasswordSet = "RustDesk.PasswordSet";
    public const string RustDeskGlobalPasswordSet = "RustDesk.GlobalPasswordSet";
    public const string RustDeskRotationScheduleUpdated = "RustDesk.RotationScheduleUpdated";
    public const string RustDeskGlobalRotationScheduleUpdated = "RustDesk.GlobalRotationScheduleUpdated";
    // RustDesk install and endpoint configuration dispatch.
    public const string RustDeskInstallRequested = "RustDesk.InstallRequested";
    public const string RustDeskConfigSent = "RustDesk.ConfigSent";
    /// <summary>
    /// Undotted, unlike the RustDesk.* entries just above. The two styles are different strings and
    /// never compare equal.
    /// </summary>
    public const string RustDeskRecordingViewed = "RustDeskRecordingViewed";
    public const string RustDeskRecordingDownloaded = "RustDeskRecordingDownloaded";
    public const string RustDeskRecordingDeleted = "RustDeskRecordingDeleted";

    // File browser operations on an endpoint.
    public const string FileBrowserFileRead = "FileBrowser.FileRead";
    public const string FileBrowserFileWrite = "FileBrowser.FileWrite";
    public const string FileBrowserFileCreate = "FileBrowser.FileCreate";
    public const string FileBrowserFileDelete = "FileBrowser.FileDelete";
    public const string FileBrowserDirectoryCreate = "FileBrowser.DirectoryCreate";
    public const string FileBrowserDirectoryDelete = "FileBrowser.DirectoryDelete";

    // Server-side transport/security events.
    public const string CspViolation = "CspViolation";
    public const string CspViolationAttack = "CspViolationAttack";
    public const string HtmlSanitized = "HtmlSanitized";

    // Emergency operations.
    public const string EmergencyUnlock = "EmergencyUnlock";
    public const string EmergencyIpBan = "EmergencyIpBan";

    // MCP/API tool calls.
    public const string McpToolInvoked = "McpToolInvoked";

    // Operational — broad enough to be provider-agnostic.
    public const string SettingsChanged = "SettingsChanged";
    public const string DatabaseBackup = "DatabaseBackup";
    public const string DatabaseOptimize = "DatabaseOptimize";

    // Database provider activation.
    public const string DatabaseMigration = "DatabaseMigration";

    // Process lifecycle. Receivers must treat absence of a stop event as "unknown" rather
    // than "normal".
    public const string ServerStarted = "ServerStarted";
    public const string ServerStopping = "ServerStopping";
    // Operator-requested controlled restart.
    public const string ServerRestartRequested = "ServerRestartRequested";

    // Support bundle downloaded.
    public const string SupportBundleDownloaded = "SupportBundleDownloaded";

    // Appliance update deployment.
    public const string ApplianceUpdateUploaded = "ApplianceUpdateUploaded";
    public const string ApplianceUpdateDeleted = "ApplianceUpdateDeleted";
    public const string ApplianceUpdateApplyRequested = "ApplianceUpdateApplyRequested";
    public const string ApplianceUpdateRejected = "ApplianceUpdateRejected";

    public const string ApplianceUpdateVerified = "ApplianceUpdateVerified";
    public const string ApplianceUpdateApplyFailed = "ApplianceUpdateApplyFailed";

    // Appliance OS maintenance.
    public const string ApplianceTimeChanged = "ApplianceTimeChanged";
    public const string ApplianceFirewallChanged = "ApplianceFirewallChanged";
    public const string WebCertificateChanged = "WebCertificateChanged";
    public const string WebCertificateExpiring = "WebCertificateExpiring";
    public const string SwaggerSettingsChanged = "SwaggerSettingsChanged";
    public const string ApplianceSupportBundleGenerated = "ApplianceSupportBundleGenerated";
    public const string ApplianceLogDownloaded = "ApplianceLogDownloaded";
    public const string AppliancePowerAction = "AppliancePowerAction";

    // Appliance backup/restore.
    public const string ApplianceBackupCreated = "ApplianceBackupCreated";
    public const string ApplianceBackupDownloaded = "ApplianceBackupDownloaded";
    public const string ApplianceBackupUploaded = "ApplianceBackupUploaded";
    public const string ApplianceBackupSettingsChanged = "ApplianceBackupSettingsChanged";
    public const string ApplianceRestore = "ApplianceRestore";
    public const string ServerStopped = "ServerStopped";

    // Licensing.
    public const string LicenseBlocked = "LicenseBlocked";
    public const string LicenseUploaded = "LicenseUploaded";
    public const string LicenseExpiring = "LicenseExpiring";
    public const string LicenseLapsed = "LicenseLapsed";

    /// <summary>
    /// The registry's own reflection — the sole source of <see cref="All"/>. Every public const
    /// string field is an event type; no hand-maintained list to drift out of sync. Non-public
    /// consts are ignored. Event types composed at runtime are not enumerable here and flow
    /// through <see cref="FilterOptions"/> instead, which merges observed values. Computed once;
    /// the field set is fixed at compile time, so the result is stable for the process.
    /// </summary>
    private static readonly System.Lazy<IReadOnlyList<string>> _all = new(() =>
        typeof(AuditEventTypes)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static
                     | System.Reflection.BindingFlags.FlattenHierarchy)
            .Where(f => f.IsLiteral && !f.IsInitOnly && f.FieldType == typeof(string))
            .Select(f => (string)f.GetRawConstantValue()!)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToList());

    /// <summary>
    /// Every known event type, enumerated from the consts above (ordinal dedup,
    /// case-insensitive display order). Adding a new event = add one const above; it appears
    /// here and in the filter automatically.
    /// </summary>
    public static IReadOnlyList<string> All => _all.Value;

    /// <summary>
    /// Composes a family event type from its "&lt;Prefix&gt;&lt;Verb&gt;" pattern
    /// (e.g. Compose("Deployment", "Created") → "DeploymentCreated").
    /// </summary>
    public static string Compose(string familyPrefix, string action) => familyPrefix + action;

    /// <summary>True when <paramref name="eventType"/> is one of the known constants above.</summary>
    public static bool IsKnown(string? eventType) =>
        !string.IsNullOrEmpty(eventType) && All.Contains(eventType, StringComparer.Ordinal);

    /// <summary>
    /// The event-type filter's option list: the known constants merged (de-duplicated, ordinally)
    /// with any additional observed, non-blank event-type strings, sorted case-insensitively.
    /// </summary>
    public static IReadOnlyList<string> FilterOptions(IEnumerable<string>? observedEventTypes = null)
    {
        // Starts from All, so every known type is offered even when no event of that type has been
        // observed.
        var merged = new List<string>(All);
        // Null means no observations and yields just the known list. Blank or whitespace-only
        // observed strings are dropped, so the filter never shows an empty option.
        if (observedEventTypes is not null)
            merged.AddRange(observedEventTypes.Where(t => !string.IsNullOrWhiteSpace(t)));

        // Dedup is ordinal but sorting ignores case. An observed "loginsuccess" stays a separate
        // option placed beside "LoginSuccess". OrderBy is stable, so the known constant, added
        // first, comes before it.
        return merged
            .Distinct(StringComparer.Ordinal)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The family prefixes that services combine with a verb via <see cref="Compose"/>.
    /// Reference these consts instead of re-typing the prefix literal, so a prefix change is a
    /// one-line edit.
    /// </summary>
    public static class Families
    {
        /// <summary>Deployment* → "DeploymentCreated"/"DeploymentDeleted"/….</summary>
        public const string Deployment = nameof(Deployment);

        /// <summary>Command* → "CommandCreated"/"CommandStarted"/….</summary>
        public const string Command = nameof(Command);

        /// <summary>ScheduledJob* → "ScheduledJobCreated"/….</summary>
        public const string ScheduledJob = nameof(ScheduledJob);

        /// <summary>Collection* → "CollectionCreated"/….</summary>
        public const string Collection = nameof(Collection);

        /// <summary>ComplianceRule* → "ComplianceRuleCreated"/….</summary>
        public const string ComplianceRule = nameof(ComplianceRule);

        /// <summary>ComplianceBaseline* → "ComplianceBaselineCreated"/….</summary>
        public const string ComplianceBaseline = nameof(ComplianceBaseline);

        /// <summary>BaselineAssignment* → "BaselineAssignmentCreated"/….</summary>
        public const string BaselineAssignment = nameof(BaselineAssignment);

        /// <summary>TaggingRule* → "TaggingRuleCreated"/….</summary>
        public const string TaggingRule = nameof(TaggingRule);

        /// <summary>Monitor* → "MonitorCreated"/"MonitorRun"/….</summary>
        public const string Monitor = nameof(Monitor);
    }
}
