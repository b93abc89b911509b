/*
 * Edits one restart policy in a form, either seeding defaults for a new policy or loading a stored
 * one by id. Loading checks access first, then reads the policy, its assignments, the agent groups
 * and, for agent targets only, the matching agents so targets can be shown by name. Most settings
 * live in an immutable request record `_r` that each handler replaces via `with`. Name,
 * description, countdown text, cron text and window rows are kept in separate fields and merged
 * into that record only when saving. Saving validates, re-checks access, then creates or updates
 * through the service and returns to the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Obmelor.Module.Abstractions;
using Obmelor.Server.Services;
using Obmelor.Shared.Restart;

namespace Obmelor.Module.Restart;

/// <summary>
/// Create or edit a restart policy: when it applies, when it reboots, how much
/// warning, what active users get, and who it covers.
/// </summary>
[Authorize]
[Route("/policies/restart/editor/{PolicyId:long}")]
public partial class RestartPolicyEditorPage : ComponentBase
{
    /// <summary>
    /// Back navigates to BasePath, and EditorPath builds each editor route under it.
    /// </summary>
    internal const string BasePath = "policies/restart";
    internal const string NewPath = "policies/restart/new";

    internal const string DefaultCron = "0 3 * * 6";

    /// <summary>
    /// Stays null until the access check finishes; a false value stops loading and leaves every
    /// other field at its default.
    /// </summary>
    private bool? _allowed;
    /// <summary>
    /// _loaded is set in the finally block, so it becomes true after a failed load as well as after
    /// a successful one.
    /// </summary>
    private bool _loaded, _loadFailed, _notFound;
    private bool _saving;
    /// <summary>
    /// The counter changes on every toggle and every answer, so its value differs after each
    /// interaction even when the opt-in flag does not.
    /// </summary>
    private bool _confirmOptIn;
    private int _optInKey;
    /// <summary>
    /// Decides whether SaveAsync sends the cron text or null as ScheduleCron; the text itself is
    /// kept while the override is off.
    /// </summary>
    private bool _cronOn;

    /// <summary>
    /// Cleared at the start of each save attempt and set to one localized message when validation
    /// or saving fails.
    /// </summary>
    private string _formError;
    internal static string EditorPath(long policyId) => $"{BasePath}/editor/{policyId}";

    [Inject] private ILogger<RestartPolicyEditorPage> Logger { get; set; }
    [Inject] private NavigationManager Nav { get; set; }
    [Inject] private AuthenticationStateProvider AuthState { get; set; }
    [Inject] private IAuthorizationService Authorization { get; set; }
    [Inject] private ILocalizationService Localizer { get; set; }
    [Inject] private IModuleToasts Toasts { get; set; }

    [Inject] private IModuleCron Cron { get; set; }

    [Inject] private IModuleHost Host { get; set; }
    [Inject] private IRestartPolicyService Service { get; set; }
    [Inject] private IRestartPolicyStore Store { get; set; }

    /// <summary>
    /// A null id means create mode, which picks the create title and the CreatePolicyAsync path.
    /// </summary>
    [Parameter] public long? PolicyId { get; set; }

    private string TitleKey => PolicyId.HasValue ? "Restart.Form.EditTitle" : "Restart.Form.CreateTitle";
    private string _username = "unknown";

    private string _name = "";
    private string _description = "";
    private string _countdown = "60, 15, 5";
    /// <summary>
    /// Remembered values restore a limit after it is switched off and on again: a deadline of 48
    /// toggled off becomes null with _lastDeadline set to 48, and toggling it back on gives 48.
    /// </summary>
    private int _lastDeadline = 72, _lastUptime = 30;
    private string _cron = DefaultCron;
    private string _cronError = "";

    private RestartPolicyRequest _r = new() { DeadlineHours = 72 };
    private readonly List<WindowRow> _windows = new();
    private IReadOnlyList<RestartAssignment> _mine = Array.Empty<RestartAssignment>();
    private IReadOnlyList<ModuleAgentGroup> _groups = Array.Empty<ModuleAgentGroup>();
    private IReadOnlyList<ModuleAgentInfo> _agents = Array.Empty<ModuleAgentInfo>();

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var state = await AuthState.GetAuthenticationStateAsync();
            _username = state.User.Identity?.Name ?? "unknown";
            _allowed = await RestartAccess.CanManageAsync(Authorization, AuthState);
            if (!_allowed.Value) return;

            if (PolicyId is not long id)
            {
                // A new policy starts with one window ticked on day indexes 0 to 4, using the
                // WindowRow default times.
                _windows.Add(new WindowRow { Days = { [0] = true, [1] = true, [2] = true, [3] = true, [4] = true } });
                return;
            }

            var policy = await Store.GetPolicyAsync(id);
            // A missing policy sets _notFound and skips filling the form, so the default values
            // stay in place.
            if (policy is null) { _notFound = true; return; }

            _r = policy.ToRequest();
            _name = policy.Name;
            _description = policy.Description ?? "";
            _countdown = string.Join(", ", policy.CountdownMinutes);
            // A policy without a deadline or uptime limit still seeds 72 and 30 here, so turning
            // the limit on shows a number.
            _lastDeadline = policy.DeadlineHours ?? 72;
            _lastUptime = policy.MaxUptimeDays ?? 30;
            _cronOn = policy.ScheduleCron is not null;
            // With no stored cron, the default expression is shown while the override stays off.
            _cron = policy.ScheduleCron ?? DefaultCron;
            _windows.AddRange(policy.Windows.Select(WindowRow.From));

            var all = await Store.GetAssignmentsAsync();
            // Every assignment is read from the store and filtered here to the ones for this
            // policy.
            _mine = all.Where(a => a.PolicyId == id).ToList();
            _groups = await Host.GetAgentGroupsAsync();

            // Agent targets name themselves by hostname, never by their GUID.
            var ids = _mine.Where(a => a.TargetKind == RestartTargetKind.Agent && Guid.TryParse(a.TargetKey, out _))
                           .Select(a => Guid.Parse(a.TargetKey)).ToList();
            // Only agent targets whose key parses as a GUID are looked up, and the call is skipped
            // when there are none, so _agents stays empty.
            if (ids.Count > 0) _agents = await Host.GetAgentsAsync(ids);
        }
        catch (Exception ex) { Logger.LogWarning("Restart policy editor load failed ({Error})", ex.GetType().Name); _loadFailed = true; }
        finally { _loaded = true; }
    }

    /// <summary>
    /// Falls back to the raw target key when no loaded agent or collection group matches, and for
    /// any other target kind.
    /// </summary>
    private string TargetName(RestartAssignment a) => a.TargetKind switch
    {
        RestartTargetKind.Agent => _agents.FirstOrDefault(x => x.AgentId.ToString() == a.TargetKey)?.Hostname ?? a.TargetKey,
        RestartTargetKind.Collection => _groups.FirstOrDefault(g => g.Kind == ModuleAgentGroupKind.Collection && g.Key == a.TargetKey)?.Name ?? a.TargetKey,
        _ => a.TargetKey,
    };

    /// <summary>
    /// Empty or non-numeric input becomes min before Clamp receives it, so clearing the jitter
    /// field yields 0 and clearing max uptime yields 1.
    /// </summary>
    private static int Num(ChangeEventArgs e, int min, int max) =>
        RestartPolicyRules.Clamp(int.TryParse(e.Value?.ToString(), out var v) ? v : min, min, max);

    private void RenderTitle(RenderTreeBuilder builder)
    {
        // The sequence numbers 2 and 3 identify the two content frames written by this method.
        builder.AddContent(2, Localizer[TitleKey]);
        builder.AddContent(3, " - Obmelor");
    }

    // --- Field handlers ----------------------------------------------------

    private void SetName(ChangeEventArgs e) => _name = e.Value?.ToString() ?? string.Empty;

    private void SetDescription(ChangeEventArgs e) => _description = e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// Only a boxed true turns the flag on; null or any other value turns it off.
    /// </summary>
    private void SetEnabled(ChangeEventArgs e) => _r = _r with { Enabled = e.Value is true };

    private void SetJitter(ChangeEventArgs e) => _r = _r with { JitterMinutes = Num(e, 0, 240) };

    private void SetMaxUptime(ChangeEventArgs e) => _r = _r with { MaxUptimeDays = Num(e, 1, 365) };

    private void SetCronOn(ChangeEventArgs e) => _cronOn = e.Value is true;

    private void SetDeadline(ChangeEventArgs e) => _r = _r with { DeadlineHours = Num(e, 1, 2160) };

    private void SetFinalNotice(ChangeEventArgs e) => _r = _r with { FinalNoticeMinutes = Num(e, 1, 120) };

    private void SetRemoteSessionDefer(ChangeEventArgs e) => _r = _r with { RemoteSessionDeferMinutes = Num(e, 0, 240) };

    private void SetCountdown(ChangeEventArgs e) => _countdown = e.Value?.ToString() ?? string.Empty;

    private void SetMaxSnoozes(ChangeEventArgs e) => _r = _r with { MaxSnoozes = Num(e, 0, 10) };

    private void SetSnoozeMinutes(ChangeEventArgs e) => _r = _r with { SnoozeMinutes = Num(e, 5, 480) };

    /// <summary>
    /// The event value must carry an enum member name, because Enum.Parse gets no fallback here.
    /// </summary>
    private void SetActiveUserBehaviour(ChangeEventArgs e) =>
        _r = _r with { ActiveUserBehaviour = Enum.Parse<ActiveUserBehaviour>(e.Value.ToString()) };

    private void SetNoUserRestartImmediately(ChangeEventArgs e) => _r = _r with { NoUserRestartImmediately = e.Value is true };

    private void SetSkipOnBattery(ChangeEventArgs e) => _r = _r with { SkipOnBattery = e.Value is true };

    private void SetServerMode(ChangeEventArgs e) =>
        _r = _r with { ServerMode = Enum.Parse<ServerMode>(e.Value.ToString()) };

    private void SetRestartOnFileRenameOnly(ChangeEventArgs e) => _r = _r with { RestartOnFileRenameOnly = e.Value is true };

    // --- Schedule windows --------------------------------------------------

    private void AddWindow() => _windows.Add(new WindowRow());

    /// <summary>
    /// The index must refer to an existing row, as RemoveAt has no bounds guard here.
    /// </summary>
    private void RemoveWindow(int index) => _windows.RemoveAt(index);

    private static void SetWindowStart(WindowRow row, ChangeEventArgs e) => row.Start = e.Value?.ToString() ?? string.Empty;

    private static void SetWindowEnd(WindowRow row, ChangeEventArgs e) => row.End = e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// Day indexes 0 to 6 line up with bit positions 0 to 6 in ToWindow and From.
    /// </summary>
    private static void SetWindowDay(WindowRow row, int day, ChangeEventArgs e) => row.Days[day] = e.Value is true;

    private void ToggleDeadline(ChangeEventArgs e)
    {
        // The shown value is saved before the change, so turning the deadline off keeps it in
        // _lastDeadline for the next time it is turned on.
        if (_r.DeadlineHours is int shown) _lastDeadline = shown;
        _r = _r with { DeadlineHours = e.Value is true ? _lastDeadline : null };
    }

    private void ToggleUptime(ChangeEventArgs e)
    {
        if (_r.MaxUptimeDays is int shown) _lastUptime = shown;
        _r = _r with { MaxUptimeDays = e.Value is true ? _lastUptime : null };
    }

    // --- Cron override -----------------------------------------------------

    private Dictionary<string, object> CronParameters => new()
    {
        ["CronExpression"] = _cron,
        ["CronExpressionChanged"] = EventCallback.Factory.Create<string>(this, v => _cron = v ?? ""),
        ["ValidationError"] = _cronError,
        ["ValidationErrorChanged"] = EventCallback.Factory.Create<string>(this, v => _cronError = v ?? ""),
    };

    /// <summary>
    /// Returns up to 5 local occurrences within two years from now, or nothing while the cron
    /// editor reports an error or the expression fails validation.
    /// </summary>
    private IReadOnlyList<DateTime> Preview() =>
        _cronError.Length == 0 && Cron.TryValidate(_cron, out _)
            ? Cron.WallClockOccurrences(_cron, DateTime.Now, DateTime.Now.AddYears(2), 5)
            : Array.Empty<DateTime>();

    // --- Opt-in is a decision, not a checkbox -----------------------------

    // Asking before the flag is set: ticking the box only opens the question.
    private void ToggleOptIn(ChangeEventArgs e)
    {
        // Ticking only opens the confirmation, while unticking clears the flag at once with no
        // question asked.
        _optInKey++;
        if (e.Value is true) _confirmOptIn = true;
        else _r = _r with { AllowUnattendedPrebootRestart = false };
    }

    // Yes is the only answer that leaves it on, so "Cancel" and dismissing the
    // dialog agree — and both repaint the checkbox, because the flag itself never
    // changed.
    private void AnswerOptIn(bool yes)
    {
        _confirmOptIn = false;
        _optInKey++;
        // Both Cancel and Confirm go through here, and only a yes answer writes the flag.
        if (yes) _r = _r with { AllowUnattendedPrebootRestart = true };
    }

    private void CancelOptIn() => AnswerOptIn(false);

    private void ConfirmOptIn() => AnswerOptIn(true);

    private void Back() => Nav.NavigateTo(BasePath);

    private async Task SaveAsync()
    {
        // This guards against a second click while a save is awaiting. The flag is set after
        // validation, so its early returns leave it false, and a refused permission re-check clears it.
        if (_saving) return;
        // Clearing the form error happens before validation, so a stale message never remains
        // beside a new result.
        _formError = null;

        // ToWindow returns null for an unparseable time, and one bad row rejects the whole save.
        var windows = _windows.Select(w => w.ToWindow()).ToList();
        var counts = RestartPolicyRules.ParseCountdown(_countdown);
        if (windows.Any(w => w is null)) { _formError = Localizer["Restart.Error.WindowInvalid"]; return; }
        if (counts is null) { _formError = Localizer["Restart.Error.CountdownInvalid"]; return; }

        // The separately edited fields are trimmed and merged into a copy of _r, so a failed save
        // leaves the form state as it was.
        var next = _r with
        {
            Name = _name.Trim(),
            Description = string.IsNullOrWhiteSpace(_description) ? null : _description.Trim(),
            CountdownMinutes = counts,
            Windows = windows.Select(w => w!).ToList(),
            ScheduleCron = _cronOn ? _cron.Trim() : null,
        };

        // The schedule is checked only after the general rules pass, so the first problem found is
        // the one shown, followed by its detail text when present.
        var problem = RestartPolicyRules.Check(next)
                      ?? RestartPolicyRules.CheckSchedule(next.ScheduleCron, Cron, DateTime.Now);
        if (problem is not null) { _formError = Localizer[$"Restart.Error.{problem.Error}"] + (problem.Detail is { Length: > 0 } d ? " " + d : ""); return; }

        // The flag is set before the access check is awaited, so a second click during that await
        // returns at the guard.
        _saving = true;
        // Re-verify at the moment of mutation.
        if (!await RestartAccess.CanManageAsync(Authorization, AuthState))
        {
            _allowed = false;
            Toasts.ShowError(Localizer["Restart.Error.NotAuthorized"]);
            _saving = false;
            return;
        }

        try
        {
            if (PolicyId is long id)
            {
                // A null result means the policy no longer exists; the return still runs the
                // finally block, which resets _saving.
                if (await Service.UpdatePolicyAsync(id, next, _username) is null) { _formError = Localizer["Restart.Error.NotFound"]; return; }
            }
            else
            {
                await Service.CreatePolicyAsync(next, _username);
            }
            Toasts.ShowSuccess(Localizer["Restart.Saved"]);
            // Navigation happens only after a successful save; on any failure the page stays open
            // and shows _formError.
            Back();
        }
        catch (RestartDuplicatePolicyNameException) { _formError = Localizer["Restart.Error.NameTaken"]; }
        catch (Exception ex) { Logger.LogWarning("Restart policy save failed ({Error})", ex.GetType().Name); _formError = Localizer["Restart.Error.SaveFailed"]; }
        finally { _saving = false; }
    }

    /// <summary>
    /// Holds one editable window row as seven day flags and two time strings, converting to and
    /// from the stored RestartWindow.
    /// </summary>
    internal sealed class WindowRow
    {
        public bool[] Days { get; } = new bool[7];
        public string Start { get; set; } = "02:00";
        public string End { get; set; } = "04:00";

        /// <summary>
        /// Bit d of DayMask maps to Days[d], and End is built from start plus duration; a start of
        /// 120 with a duration of 120 passes 240 to Time.
        /// </summary>
        public static WindowRow From(RestartWindow w) => new()
        {
            Start = RestartDisplay.Time(w.StartMinute),
            End = RestartDisplay.Time(w.StartMinute + w.DurationMinutes),
            Days = { [0] = (w.DayMask & 1) != 0, [1] = (w.DayMask & 2) != 0, [2] = (w.DayMask & 4) != 0,
                     [3] = (w.DayMask & 8) != 0, [4] = (w.DayMask & 16) != 0, [5] = (w.DayMask & 32) != 0,
                     [6] = (w.DayMask & 64) != 0 },
        };

        public RestartWindow? ToWindow()
        {
            // The row converts only when both time strings parse; otherwise null marks it invalid
            // for SaveAsync.
            if (RestartDisplay.ParseTime(Start) is not int s || RestartDisplay.ParseTime(End) is not int e) return null;
            int mask = 0;
            // The mask sets bit d for each ticked day, so a row with only days 0 and 2 ticked
            // gives 1 | 4 = 5.
            for (int d = 0; d < 7; d++) if (Days[d]) mask |= 1 << d;
            // The duration comes from the rules helper on the two parsed minute values, not from a
            // plain subtraction here.
            return new RestartWindow { DayMask = mask, StartMinute = s, DurationMinutes = RestartPolicyRules.Duration(s, e) };
        }
    }
}
