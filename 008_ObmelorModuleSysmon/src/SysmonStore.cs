/*
 * Gives the sysmon store shared helpers for writing and reading dates as fixed text, an upsert for
 * the module's key/value state table, and blocking wrappers around async database work. It also
 * defines the record for one stored revision.
 */
using System.Globalization;
using Obmelor.Module.Abstractions;

namespace Obmelor.Module.Sysmon;

internal static class SysmonDb
{
    /// <summary>
    /// The format is zero-padded and fixed-width, so comparing the text matches time order.
    /// Fractions of a second and DateTimeKind are lost on the way in.
    /// </summary>
    private const string DateFormat = "yyyy/MM/dd HH:mm:ss";

    public static string Date(DateTime value) => value.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Throws FormatException for any text not written by the formatter above.
    /// </summary>
    public static DateTime Date(string value) => DateTime.ParseExact(value, DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// excluded refers to the row that was proposed for insert, so an existing key has its value
    /// overwritten.
    /// </summary>
    public const string UpsertState = "INSERT INTO Mod_sysmon_State (StateKey, StateValue) VALUES (@Key, @Value) "
        + "ON CONFLICT (StateKey) DO UPDATE SET StateValue = excluded.StateValue";

    /// <summary>
    /// Task.Run runs the work on the thread pool, so blocking here does not wait on a captured
    /// synchronization context. GetResult rethrows the original exception unwrapped.
    /// </summary>
    public static T Wait<T>(Func<Task<T>> work) => Task.Run(work).GetAwaiter().GetResult();

    public static void Wait(Func<Task> work) => Task.Run(work).GetAwaiter().GetResult();
}

/// <summary>One stored sysmon XML configuration revision.</summary>
public sealed record SysmonRevision(int Id, string Name, DateTime UploadedAt, string UploadedBy, long SizeBytes,
    string ExpectedHash, Guid PackageId, string? Note = null, int? ParentId = null, string? Source = null,
    string? SchemaVersion = null, bool? Valid = null, IReadOnlyList<string>? Errors = null,
    int? ConfigurationId = null, int? Sequence = null)
{
    /// <summary>
    /// An empty Guid marks a revision whose package has not been built.
    /// </summary>
    public bool PackageBuilt => PackageId != Guid.Empty;
}
