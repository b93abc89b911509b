namespace Obmelor.Audit.Abstractions;

/// <summary>
/// Severity level for audit events.
/// </summary>
public enum AuditSeverity
{
    /// <summary>
    /// Numbers rise with severity, and MinSeverity is a minimum-level filter. Inserting a level out
    /// of ascending order, or renumbering, changes which events a given minimum admits.
    /// </summary>
    Debug = 0,
    Information = 1,
    Warning = 2,
    Error = 3,
    Critical = 4
}

/// <summary>
/// Query filter for retrieving audit events.
/// </summary>
public class AuditQueryFilter
{
    /// <summary>
    /// Start date for filtering.
    /// </summary>
    public DateTime? FromDate { get; set; }

    /// <summary>
    /// End date for filtering.
    /// </summary>
    public DateTime? ToDate { get; set; }

    /// <summary>
    /// Filter by event type.
    /// </summary>
    public string? EventType { get; set; }

    /// <summary>
    /// Filter by event types.
    /// </summary>
    public IEnumerable<string>? EventTypes { get; set; }

    /// <summary>
    /// Filter by severity (minimum level).
    /// </summary>
    public AuditSeverity? MinSeverity { get; set; }

    /// <summary>
    /// Filter by username.
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Filter by IP address.
    /// </summary>
    public string? IpAddress { get; set; }

    /// <summary>
    /// Filter by agent ID.
    /// </summary>
    public Guid? AgentId { get; set; }

    /// <summary>
    /// Filter by resource type.
    /// </summary>
    public string? ResourceType { get; set; }

    /// <summary>
    /// Filter by resource ID.
    /// </summary>
    public string? ResourceId { get; set; }

    /// <summary>
    /// Filter by success status.
    /// </summary>
    public bool? Success { get; set; }

    /// <summary>
    /// Search text in message and details.
    /// </summary>
    public string? SearchText { get; set; }

    /// <summary>
    /// Skip number of records (for pagination).
    /// </summary>
    public int Skip { get; set; } = 0;

    /// <summary>
    /// Take number of records (for pagination).
    /// </summary>
    public int Take { get; set; } = 100;

    /// <summary>
    /// Order by field.
    /// </summary>
    public string OrderBy { get; set; } = "Timestamp";

    /// <summary>
    /// Order descending.
    /// </summary>
    public bool OrderDescending { get; set; } = true;
}

/// <summary>
/// Interface for audit event storage and retrieval.
/// </summary>
public interface IAuditProvider : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Gets the provider name.
    /// </summary>
    string ProviderName { get; }

    /// <summary>
    /// Gets whether the provider has been initialized.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// Initializes the audit provider with configuration.
    /// </summary>
    Task InitializeAsync(IDictionary<string, string> settings, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs an audit event.
    /// </summary>
    Task LogAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default);

    /// <summary>
    /// Logs multiple audit events in a batch.
    /// </summary>
    Task LogBatchAsync(IEnumerable<AuditEvent> auditEvents, CancellationToken cancellationToken = default);

    /// <summary>
    /// Queries audit events with filtering and pagination.
    /// </summary>
    Task<IEnumerable<AuditEvent>> QueryAsync(AuditQueryFilter filter, CancellationToken cancellationToken = default);

    /// <summary>
    /// Counts audit events matching the filter.
    /// </summary>
    Task<long> CountAsync(AuditQueryFilter filter, CancellationToken cancellationToken = default);

    /// <summary>
    /// Flushes any pending audit logs (for async providers).
    /// </summary>
    Task FlushAsync(CancellationToken cancellationToken = default);
}
