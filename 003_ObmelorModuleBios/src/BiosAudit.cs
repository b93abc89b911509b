using System.Text.Json;
using Obmelor.Audit.Abstractions;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Bios;

/// <summary>
/// The module's own audit kinds - declared to the audit provider at startup, so the audit log names a change to a
/// baseline as BIOS's own row.
/// </summary>
public sealed class BiosAuditEvents : IModuleAuditEventTypes
{
	/// <summary>A baseline was made, changed or deleted (the <c>Action</c> names which).</summary>
	public const string BaselineChanged = "bios.baseline-changed";

	/// <summary>Applying a baseline to a machine was asked.</summary>
	public const string RemediationRequested = "bios.remediation-requested";

	/// <summary>Applying a baseline came back.</summary>
	public const string RemediationResult = "bios.remediation-result";

	/// <summary>A password change was asked - the text itself is never recorded.</summary>
	public const string PasswordRequested = "bios.password-requested";

	/// <summary>A password change came back.</summary>
	public const string PasswordResult = "bios.password-result";

	/// <summary>The module these kinds belong to.</summary>
	public string ModuleId => "bios";

	/// <summary>
	/// One entry per constant above; a new kind needs an entry here as well as its constant.
	/// </summary>
	public IReadOnlyList<ModuleAuditEventType> EventTypes { get; } =
	[
		new ModuleAuditEventType(BaselineChanged, "Bios.Audit.BaselineChanged"),
		new ModuleAuditEventType(RemediationRequested, "Bios.Audit.RemediationRequested"),
		new ModuleAuditEventType(RemediationResult, "Bios.Audit.RemediationResult"),
		new ModuleAuditEventType(PasswordRequested, "Bios.Audit.PasswordRequested"),
		new ModuleAuditEventType(PasswordResult, "Bios.Audit.PasswordResult"),
	];
}

/// <summary>
/// A baseline's audit row - the board's name, vendor, model pattern and enabled state, and its settings
/// (<c>Key</c> into <c>Value</c>) in the metadata.
/// </summary>
internal static class BiosAudit
{
	/// <summary>
	/// Success is always true, as this row is only built after the store write has finished.
	/// "{action}d" turns Create, Update and Delete into Created, Updated and Deleted, so an action
	/// must be a verb ending in "e". Settings are ordered by key so that two equal baselines
	/// serialize identically.
	/// </summary>
	public static AuditEvent Baseline(string action, BiosBaseline b, string user) =>
		new()
		{
			Username = user,
			Success = true,
			EventType = BiosAuditEvents.BaselineChanged,
			Action = action,
			ResourceType = "BiosBaseline",
			ResourceId = b.Id.ToString(),
			Description = $"""
				{action}d BIOS baseline '{BiosReportHandler.Sanitize(b.Name)}' ({b.Vendor} {BiosReportHandler.Sanitize(b.ModelMatch)}, {b.Settings.Count} attribute(s), {(b.Enabled ? "enabled" : "disabled")}). Nothing was written to any machine.
				""",
			Metadata = JsonSerializer.Serialize(new
			{
				b.Id,
				b.Name,
				b.Vendor,
				b.ModelMatch,
				b.Enabled,
				Settings = b.Settings.OrderBy(s => s.Key, StringComparer.Ordinal).Select(s => new { s.Key, s.Value }),
			}),
		};
}
