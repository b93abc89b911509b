using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Obmelor.Audit.Abstractions;

/// <summary>
/// Base implementation for audit providers with common functionality.
/// </summary>
public abstract class AuditProviderBase : IAuditProvider
{
    /// <summary>
    /// Null until InitializeAsync runs. Until then GetSetting returns the default for every key.
    /// </summary>
    protected IDictionary<string, string>? _settings;
    protected bool _disposed;
    protected bool _initialized;

    public abstract string ProviderName { get; }

    /// <summary>
    /// Gets whether the provider has been initialized.
    /// </summary>
    public bool IsInitialized => _initialized;

    /// <summary>
    /// Gets or sets the logger. If null, uses NullLogger.
    /// </summary>
    public ILogger Logger { get; set; } = NullLogger.Instance;

    /// <inheritdoc />
    public virtual Task InitializeAsync(IDictionary<string, string> settings, CancellationToken cancellationToken = default)
    {
        // A null dictionary throws before _initialized is set, so a failed call leaves the
        // provider uninitialized.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Nothing stops a second call. It replaces the stored settings.
        _initialized = true;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public abstract Task LogAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default);

    /// <inheritdoc />
    public virtual async Task LogBatchAsync(IEnumerable<AuditEvent> auditEvents, CancellationToken cancellationToken = default)
    {
        // Default implementation logs events one at a time
        // Derived classes should override for batch insert optimization
        foreach (var evt in auditEvents)
        {
            // One awaited call per event, in order. If one throws, the earlier events are already
            // logged and the rest are not. A null sequence throws on enumeration.
            await LogAsync(evt, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public abstract Task<IEnumerable<AuditEvent>> QueryAsync(AuditQueryFilter filter, CancellationToken cancellationToken = default);

    /// <inheritdoc />
    public abstract Task<long> CountAsync(AuditQueryFilter filter, CancellationToken cancellationToken = default);

    /// <inheritdoc />
    public virtual Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Default implementation - no buffering
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gets a setting value with optional default.
    /// </summary>
    protected string GetSetting(string key, string defaultValue = "")
    {
        // A missing key and a null settings store both fall back to defaultValue. A key that is
        // present returns its stored value as is.
        return _settings?.TryGetValue(key, out var value) == true ? value : defaultValue;
    }

    /// <summary>
    /// Ensures that operations are not performed after disposal.
    /// </summary>
    protected void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(GetType().Name);
        }
    }

    /// <summary>
    /// Ensures that the provider has been initialized.
    /// </summary>
    protected void ThrowIfNotInitialized()
    {
        if (!_initialized)
        {
            throw new InvalidOperationException("Audit provider has not been initialized. Call InitializeAsync first.");
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // Async cleanup runs first. Dispose(false) then marks the instance disposed without
        // redoing managed cleanup an override may already have done asynchronously.
        await DisposeAsyncCore().ConfigureAwait(false);
        Dispose(disposing: false);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Dispose pattern implementation for synchronous disposal.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        // Repeat calls are no-ops. Overrides should call the base so the flag gets set.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
    }

    /// <summary>
    /// Async dispose implementation. Override for async cleanup.
    /// </summary>
    protected virtual ValueTask DisposeAsyncCore()
    {
        return ValueTask.CompletedTask;
    }
}
