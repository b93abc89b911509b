/*
 * Checks the audit event factories and their export formats without any provider. Every event the
 * factories build here must carry a type that AuditEventTypes recognises. A failed login must
 * render into CEF, RFC 3164 and RFC 5424 lines that hold its type, its severity or priority and
 * its client address. The filter-option list must merge observed types into the known ones without
 * blanks or duplicates.
 */
using Obmelor.Audit.Abstractions;

namespace Obmelor.Tests.Audit;

public class AuditEventTests
{
    [Fact]
    public void Factories_ProduceKnownEventTypes()
    {
        var agent = Guid.NewGuid();
        // The list calls every factory used here at least once: both login outcomes, each of the
        // five job actions, and the overloads with optional or null arguments. A factory whose
        // type string AuditEventTypes does not list makes this test fail.
        AuditEvent[] events =
        [
            AuditEvent.LoginAttempt("alice", "127.0.0.1", success: true),
            AuditEvent.LoginAttempt("alice", "127.0.0.1", success: false),
            AuditEvent.Logout("alice", "127.0.0.1", "timeout"),
            AuditEvent.AgentRegistered(agent, "pc-1"),
            AuditEvent.AgentRegistered(agent, "pc-1", "alice", "127.0.0.1", Guid.NewGuid(), "token"),
            AuditEvent.AgentRegistrationFailed("127.0.0.1", "pc-1", "bad token", null, 3),
            AuditEvent.AgentIdentityClaimRefused("127.0.0.1", "pc-1", agent, null, null, "no proof"),
            AuditEvent.DeploymentExecuted("d1", "Office", agent, "pc-1", success: true),
            AuditEvent.CommandExecuted("c1", agent, "pc-1", success: false, "exit 1"),
            AuditEvent.CommandCancelled("c1", "ipconfig", "alice"),
            AuditEvent.ScheduledJobChanged("j1", "nightly", "Create", "alice"),
            AuditEvent.ScheduledJobChanged("j1", "nightly", "Update", "alice"),
            AuditEvent.ScheduledJobChanged("j1", "nightly", "Delete", "alice"),
            AuditEvent.ScheduledJobChanged("j1", "nightly", "Enable", "alice"),
            AuditEvent.ScheduledJobChanged("j1", "nightly", "Disable", "alice"),
            AuditEvent.ScheduledJobExecuted("j1", "nightly", success: true, agentCount: 2),
            AuditEvent.SettingsChanged("theme", "light", "dark", "alice"),
            AuditEvent.CspViolation("https://localhost/", "script-src", null, "127.0.0.1")
        ];

        // The event type is passed as the failure message, so a failure names the type that was
        // not recognised.
        Assert.All(events, e => Assert.True(AuditEventTypes.IsKnown(e.EventType), e.EventType));
    }

    [Fact]
    public void SiemFormats_CarryPriorityTypeAndClientAddress()
    {
        var evt = AuditEvent.LoginAttempt("alice", "127.0.0.1", success: false);

        // The CEF line is pipe-delimited, with the event type in the fifth field.
        Assert.StartsWith("CEF:0|Obmelor|Obmelor|1.0|LoginFailure|", evt.ToCefFormat());
        // A failed login must carry 5 in one of the CEF fields, and its client address must appear
        // as the src extension.
        Assert.Contains("|5|", evt.ToCefFormat());
        Assert.Contains("src=127.0.0.1", evt.ToCefFormat());
        // Facility 16 with Warning (syslog 4) gives priority 132.
        Assert.StartsWith("<132>", evt.ToRfc3164Format());
        Assert.Contains("[LoginFailure]", evt.ToRfc3164Format());
        Assert.Contains("src=127.0.0.1", evt.ToRfc3164Format());
        // The RFC 3164 line must end with the outcome, so no field may be appended after it.
        Assert.EndsWith("outcome=failure", evt.ToRfc3164Format());
        // The RFC 5424 form puts version 1 after the priority, then the UTC timestamp as the event
        // formats it. The structured data element named obmelor@0 carries the type and the event
        // id as quoted parameters.
        Assert.StartsWith($"<132>1 {evt.FormattedTimestampUtc} ", evt.ToSyslogFormat());
        Assert.Contains($"[obmelor@0 eventType=\"LoginFailure\" eventId=\"{evt.Id}\"", evt.ToSyslogFormat());
        Assert.Contains("src=\"127.0.0.1\"", evt.ToSyslogFormat());
    }

    [Fact]
    public void FilterOptions_MergesObservedTypesWithTheKnownOnes()
    {
        // The blank entry is dropped, and the already known LoginSuccess is not added a second
        // time. Only the custom type grows the list, so its count is the known count plus one.
        var options = AuditEventTypes.FilterOptions(["CustomThing", " ", AuditEventTypes.LoginSuccess]);

        Assert.Equal(AuditEventTypes.All.Count + 1, options.Count);
        Assert.Contains("CustomThing", options);
    }
}
