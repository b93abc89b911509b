/*
 * Writes each audit event to a primary provider, then to every secondary in list order, one after
 * another, while queries and counts are answered by the primary alone. Logging, batch logging,
 * flushing and disposal all run the primary step first, outside any try block, so a primary
 * exception reaches the caller and no secondary is reached. Each secondary call is awaited in
 * turn, so a slow secondary delays the caller, and its exceptions are caught per provider so later
 * secondaries still run. One disposed flag is shared by the synchronous and asynchronous disposal
 * paths.
 */
using Microsoft.Extensions.Logging;

namespace Obmelor.Audit.Abstractions;

/// <summary>
/// Combines a primary <see cref="IAuditProvider"/> (the source of truth — authoritative queries)
/// with zero or more secondary providers that receive a forwarded copy of each audit event.
/// Secondary failures are non-critical: they are swallowed with a warning, never propagated
/// to the primary write or to the caller.
/// </summary>
public class MultiAuditProvider : IAuditProvider
{
    private readonly IAuditProvider _primary;
    private readonly IReadOnlyList<IAuditProvider> _secondaries;
    private readonly ILogger<MultiAuditProvider> _logger;
    /// <summary>
    /// Shared by Dispose and DisposeAsync, so whichever finishes first turns the other into a
    /// no-op.
    /// </summary>
    private bool _disposed;

    public MultiAuditProvider(
        IAuditProvider primary,
        IEnumerable<IAuditProvider> secondaries,
        ILogger<MultiAuditProvider> logger)
    {
        _primary = primary ?? throw new ArgumentNullException(nameof(primary));
        // Copied into a list once, so later changes to the caller's sequence do not alter the
        // forwarding targets; an empty sequence leaves a wrapper that writes to the primary only.
        _secondaries = (secondaries ?? throw new ArgumentNullException(nameof(secondaries))).ToList().AsReadOnly();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public string ProviderName => $"Multi({_primary.ProviderName}+{string.Join("+", _secondaries.Select(s => s.ProviderName))})";

    /// <inheritdoc />
    public bool IsInitialized => _primary.IsInitialized;

    /// <inheritdoc />
    public Task InitializeAsync(IDictionary<string, string> settings, CancellationToken cancellationToken = default)
    {
        // The wrapped providers are initialized where they are constructed; this wrapper does
        // not re-initialize them.
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task LogAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default)
    {
        // Not wrapped in try: if the primary throws, the exception propagates and the secondaries
        // never see this event.
        await _primary.LogAsync(auditEvent, cancellationToken);
        foreach (var secondary in _secondaries)
        {
            try
            {
                // The catch below also catches OperationCanceledException, so cancellation while a
                // secondary is running is logged as a warning rather than rethrown.
                await secondary.LogAsync(auditEvent, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Secondary audit provider {Provider} failed to log event", secondary.ProviderName);
            }
        }
    }

    /// <inheritdoc />
    public async Task LogBatchAsync(IEnumerable<AuditEvent> auditEvents, CancellationToken cancellationToken = default)
    {
        // Materialized once so the primary and every secondary get the same events and a lazy
        // sequence is not enumerated again for each provider.
        var events = auditEvents.ToList();
        await _primary.LogBatchAsync(events, cancellationToken);
        foreach (var secondary in _secondaries)
        {
            try
            {
                await secondary.LogBatchAsync(events, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Secondary audit provider {Provider} failed to log batch", secondary.ProviderName);
            }
        }
    }

    /// <inheritdoc />
    public Task<IEnumerable<AuditEvent>> QueryAsync(AuditQueryFilter filter, CancellationToken cancellationToken = default) =>
        _primary.QueryAsync(filter, cancellationToken);

    /// <inheritdoc />
    public Task<long> CountAsync(AuditQueryFilter filter, CancellationToken cancellationToken = default) =>
        _primary.CountAsync(filter, cancellationToken);

    /// <inheritdoc />
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Flushed first and unguarded, so a primary flush failure stops the secondaries from being
        // flushed.
        await _primary.FlushAsync(cancellationToken);
        foreach (var secondary in _secondaries)
        {
            try
            {
                await secondary.FlushAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Secondary audit provider {Provider} failed to flush", secondary.ProviderName);
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed) return;
        _primary.Dispose();
        foreach (var secondary in _secondaries)
        {
            try { secondary.Dispose(); } catch (Exception ex) { _logger.LogWarning(ex, "Secondary audit provider {Provider} failed to dispose", secondary.ProviderName); }
        }
        // Set only after every provider has been tried; if the primary's Dispose throws, the flag
        // stays false and the secondaries are not disposed.
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Secondaries are disposed asynchronously one at a time, after the primary.
        await _primary.DisposeAsync();
        foreach (var secondary in _secondaries)
        {
            try { await secondary.DisposeAsync(); } catch (Exception ex) { _logger.LogWarning(ex, "Secondary audit provider {Provider} failed to dispose async", secondary.ProviderName); }
        }
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
