// Audit example: a plain console program that uses the audit library (001 abstractions, 002 file
// provider) on its own. It writes four events made by the AuditEvent factories to a
// FileAuditProvider in the folder given on its command line (the last two as one batch), queries
// and counts them back, and prints the failed login in CEF, RFC 3164 syslog and RFC 5424 syslog.
//
// dotnet run --project examples/Obmelor.Audit.Example -- <folder>
using Obmelor.Audit.Abstractions;
using Obmelor.Audit.File;

if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: Obmelor.Audit.Example <folder>");
    return 1;
}

await using var audit = new FileAuditProvider();
await audit.InitializeAsync(new Dictionary<string, string> { ["Directory"] = args[0] });

await audit.LogAsync(AuditEvent.LoginAttempt("admin", "127.0.0.1", success: false, "Wrong password"));
await audit.LogAsync(AuditEvent.LoginAttempt("admin", "127.0.0.1", success: true));
// The two events above wait in the buffer (BufferSize 10); a batch is written at once, and with it
// everything buffered.
await audit.LogBatchAsync(
[
    AuditEvent.AgentRegistered(Guid.NewGuid(), "pc-1", "admin"),
    AuditEvent.SettingsChanged("Audit:BufferSize", "10", "1", "admin", "127.0.0.1"),
]);

var events = (await audit.QueryAsync(new AuditQueryFilter())).ToList();
Console.WriteLine($"{events.Count} events in {Path.GetFullPath(args[0])}, newest first:");
foreach (var e in events)
    Console.WriteLine($"  {e.FormattedTimestamp} {e.Severity,-11} {e.EventType,-16} {e.Description}");
Console.WriteLine($"{await audit.CountAsync(new AuditQueryFilter { Success = false })} failed");

var failed = events.First(e => !e.Success);
Console.WriteLine();
Console.WriteLine(failed.ToCefFormat());
Console.WriteLine(failed.ToRfc3164Format());
Console.WriteLine(failed.ToSyslogFormat());
return 0;
