using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Obmelor.Audit.Abstractions;

namespace Obmelor.Audit.File;

/// <summary>
/// Built-in file-based audit provider.
/// Stores audit events in daily JSON lines files for easy querying and backup.
/// </summary>
public class FileAuditProvider : AuditProviderBase
{
    /// <summary>
    /// Events are written in camelCase and read back case-insensitively, so lines whose property
    /// names differ only in case still deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private string _auditDirectory = "AuditLogs";
    private string _filePrefix = "audit";
    private readonly ConcurrentQueue<AuditEvent> _buffer = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private int _bufferSize = 10;

    public override string ProviderName => "File";

    /// <inheritdoc />
    public override Task InitializeAsync(IDictionary<string, string>? settings, CancellationToken cancellationToken = default)
    {
        base.InitializeAsync(settings, cancellationToken);

        _auditDirectory = GetSetting("Directory", "AuditLogs");
        _filePrefix = GetSetting("FilePrefix", "audit");
        
        if (int.TryParse(GetSetting("BufferSize", "10"), out var bufferSize))
            _bufferSize = bufferSize;
        
        // Ensure directory exists
        if (!Directory.Exists(_auditDirectory))
        {
            Directory.CreateDirectory(_auditDirectory);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override async Task LogAsync(AuditEvent auditEvent, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ThrowIfNotInitialized();

        _buffer.Enqueue(auditEvent);
        
        // The flush is triggered by count only. A BufferSize of 0 or less flushes on every call,
        // and nothing here flushes on a timer.
        if (_buffer.Count >= _bufferSize)
        {
            await FlushAsync(cancellationToken);
        }
    }

    /// <inheritdoc />
    public override async Task LogBatchAsync(IEnumerable<AuditEvent> auditEvents, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ThrowIfNotInitialized();

        foreach (var evt in auditEvents)
        {
            _buffer.Enqueue(evt);
        }

        // Batches are always flushed at once, together with anything already buffered, regardless
        // of BufferSize.
        await FlushAsync(cancellationToken);
    }

    /// <inheritdoc />
    public override async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ThrowIfNotInitialized();

        // This check is made without the lock, and a concurrent flush may drain the queue first.
        // The count is checked again once the lock is held.
        if (_buffer.IsEmpty)
            return;

        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            // Collect all buffered events
            var events = new List<AuditEvent>();
            while (_buffer.TryDequeue(out var evt))
            {
                events.Add(evt);
            }

            if (events.Count == 0)
                return;

            // Group by date for organized file storage
            var eventsByDate = events.GroupBy(e => e.Timestamp.Date).ToList();
            var writtenGroups = 0;

            try
            {
                foreach (var group in eventsByDate)
                {
                    var filePath = GetFilePath(group.Key);
                    var lines = group.Select(e => JsonSerializer.Serialize(e, _jsonOptions));
                    
                    await System.IO.File.AppendAllLinesAsync(filePath, lines, cancellationToken);
                    writtenGroups++;
                }
            }
            catch
            {
                // Put events that were not written back into the buffer for a later flush
                foreach (var pending in eventsByDate.Skip(writtenGroups).SelectMany(g => g))
                {
                    _buffer.Enqueue(pending);
                }
                throw;
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <inheritdoc />
    public override async Task<IEnumerable<AuditEvent>> QueryAsync(AuditQueryFilter filter, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ThrowIfNotInitialized();

        // All matching events from the range are held in memory. Sorting by Timestamp happens
        // before Skip and Take, so paging is stable across calls.
        var results = new List<AuditEvent>();
        // With no FromDate the range defaults to the seven days before ToDate (or today), using
        // local time. Only whole-day files in that range are read.
        var toDate = filter.ToDate?.Date ?? DateTime.Now.Date;
        var fromDate = filter.FromDate?.Date ?? toDate.AddDays(-7);

        // Iterate through date range
        for (var date = fromDate; date <= toDate; date = date.AddDays(1))
        {
            var filePath = GetFilePath(date);
            if (!System.IO.File.Exists(filePath))
                continue;

            var lines = await System.IO.File.ReadAllLinesAsync(filePath, cancellationToken);
            
            foreach (var line in lines)
            {
                // Blank lines are ignored. Malformed lines are swallowed below, so they are
                // neither returned nor counted.
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                try
                {
                    var evt = JsonSerializer.Deserialize<AuditEvent>(line, _jsonOptions);
                    if (evt != null && MatchesFilter(evt, filter))
                    {
                        results.Add(evt);
                    }
                }
                catch
                {
                    // Skip malformed lines
                }
            }
        }

        // Apply sorting
        results = filter.OrderDescending 
            ? results.OrderByDescending(e => e.Timestamp).ToList() 
            : results.OrderBy(e => e.Timestamp).ToList();

        // Apply pagination
        return results.Skip(filter.Skip).Take(filter.Take);
    }

    /// <inheritdoc />
    public override async Task<long> CountAsync(AuditQueryFilter filter, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ThrowIfNotInitialized();

        long count = 0;
        var toDate = filter.ToDate?.Date ?? DateTime.Now.Date;
        var fromDate = filter.FromDate?.Date ?? toDate.AddDays(-7);

        for (var date = fromDate; date <= toDate; date = date.AddDays(1))
        {
            var filePath = GetFilePath(date);
            if (!System.IO.File.Exists(filePath))
                continue;

            var lines = await System.IO.File.ReadAllLinesAsync(filePath, cancellationToken);
            
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                try
                {
                    // This uses the same parsing and filter as QueryAsync, so the count agrees
                    // with the unpaged query result.
                    var evt = JsonSerializer.Deserialize<AuditEvent>(line, _jsonOptions);
                    if (evt != null && MatchesFilter(evt, filter))
                    {
                        count++;
                    }
                }
                catch
                {
                    // Skip malformed lines
                }
            }
        }

        return count;
    }

    private string GetFilePath(DateTime date)
    {
        // File names follow prefix_yyyyMMdd.jsonl, so the default is "audit_" followed by the
        // eight-digit date. Changing this format hides existing files from queries.
        var fileName = $"{_filePrefix}_{date:yyyyMMdd}.jsonl";
        return Path.Combine(_auditDirectory, fileName);
    }

    private static bool MatchesFilter(AuditEvent evt, AuditQueryFilter filter)
    {
        // The file loop works on whole days, so these exact-time checks trim events that fall
        // before FromDate or after ToDate within the boundary days.
        if (filter.FromDate.HasValue && evt.Timestamp < filter.FromDate.Value)
            return false;
        if (filter.ToDate.HasValue && evt.Timestamp > filter.ToDate.Value)
            return false;
        if (!string.IsNullOrEmpty(filter.EventType) && evt.EventType != filter.EventType)
            return false;
        // An empty EventTypes list applies no restriction, just like a null one.
        if (filter.EventTypes != null && filter.EventTypes.Any() && !filter.EventTypes.Contains(evt.EventType))
            return false;
        if (filter.MinSeverity.HasValue && evt.Severity < filter.MinSeverity.Value)
            return false;
        if (!string.IsNullOrEmpty(filter.Username) && evt.Username != filter.Username)
            return false;
        if (!string.IsNullOrEmpty(filter.IpAddress) && evt.IpAddress != filter.IpAddress)
            return false;
        // AgentId is compared as a nullable value, so an event with no AgentId fails any AgentId
        // filter.
        if (filter.AgentId.HasValue && evt.AgentId != filter.AgentId)
            return false;
        if (!string.IsNullOrEmpty(filter.ResourceType) && evt.ResourceType != filter.ResourceType)
            return false;
        if (!string.IsNullOrEmpty(filter.ResourceId) && evt.ResourceId != filter.ResourceId)
            return false;
        if (filter.Success.HasValue && evt.Success != filter.Success.Value)
            return false;

        // Enhanced advanced search with field-specific prefixes
        // Supports: "user:john", "ip:192.168.*", "type:login.*", plain text search, or combinations
        if (!string.IsNullOrEmpty(filter.SearchText))
        {
            if (!MatchesAdvancedSearch(evt, filter.SearchText))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Searches for matches in audit event fields using advanced search syntax.
    /// Supports field-specific search: "user:john", "ip:192.168.*", "type:login.*"
    /// Also supports plain text search and quoted phrases.
    /// </summary>
    private static bool MatchesAdvancedSearch(AuditEvent evt, string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            return true;

        // Split the search text by spaces, but respect quotes
        var searchTerms = ParseSearchTerms(searchText);

        foreach (var term in searchTerms)
        {
            // Terms are combined with AND, so every term must match for the event to be kept.
            if (!MatchesSingleTerm(evt, term))
                return false; // All terms must match (AND logic)
        }

        return true;
    }

    /// <summary>
    /// Parses search text into individual terms, handling quoted strings.
    /// Example: "user:john.doe ip:192.168.* \"error message\"" -> ["user:john.doe", "ip:192.168.*", "error message"]
    /// </summary>
    private static List<string> ParseSearchTerms(string searchText)
    {
        var terms = new List<string>();
        // Each match is an optional "word:" prefix followed by either a double-quoted phrase or a
        // run of non-space characters. The quotes are dropped and the prefix is joined back on, so
        // user:"john doe" becomes the single term user:john doe. Plain spaces split terms, and
        // text inside quotes never does.
        var regex = new Regex(@"(?<prefix>\w+:)?(?:""(?<quoted>[^""]*)""|(?<unquoted>\S+))");
        
        foreach (Match match in regex.Matches(searchText))
        {
            var prefix = match.Groups["prefix"].Value;
            var content = match.Groups["quoted"].Success 
                ? match.Groups["quoted"].Value 
                : match.Groups["unquoted"].Value;
            
            terms.Add(prefix + content);
        }

        return terms;
    }

    /// <summary>
    /// Checks if a single search term matches the audit event.
    /// Supports field prefixes like "user:", "ip:", "type:", etc.
    /// </summary>
    private static bool MatchesSingleTerm(AuditEvent evt, string term)
    {
        // Check for field-specific search (e.g., "user:john", "ip:192.168.*")
        var colonIndex = term.IndexOf(':');
        // A colon at index 0 does not count as a prefix, so ":abc" is searched as plain text in
        // Description.
        if (colonIndex > 0)
        {
            // Field names are lowercased, so USER:, User: and user: all select Username. Values
            // are compared case-insensitively in MatchesWildcard.
            var field = term.Substring(0, colonIndex).ToLower();
            var value = term.Substring(colonIndex + 1);

            return field switch
            {
                "user" => MatchesWildcard(evt.Username, value),
                "ip" => MatchesWildcard(evt.IpAddress, value),
                "type" => MatchesWildcard(evt.EventType, value),
                "resource" => MatchesWildcard(evt.ResourceType, value),
                "action" => MatchesWildcard(evt.Action, value),
                "agent" => MatchesWildcard(evt.AgentHostname, value),
                "error" => MatchesWildcard(evt.ErrorMessage, value),
                "id" => MatchesWildcard(evt.ResourceId, value),
                "host" => MatchesWildcard(evt.HostName, value),
                "desc" => MatchesWildcard(evt.Description, value),
                _ => MatchesWildcard(evt.Description, term) // Unknown field, search in description
            };
        }

        // No field prefix - search in description
        return MatchesWildcard(evt.Description, term);
    }

    /// <summary>
    /// Performs wildcard matching where '*' matches any sequence of characters.
    /// Case-insensitive.
    /// </summary>
    private static bool MatchesWildcard(string? fieldValue, string pattern)
    {
        // A null or empty field never matches, even with an empty pattern. A prefixed search
        // therefore excludes events that lack that field.
        if (string.IsNullOrEmpty(fieldValue))
            return false;

        if (string.IsNullOrEmpty(pattern))
            return true;

        // If pattern has no wildcards, do simple case-insensitive contains
        if (!pattern.Contains('*'))
        {
            return fieldValue.Contains(pattern, StringComparison.OrdinalIgnoreCase);
        }

        // Convert wildcard pattern to regex
        // Escape special regex characters except '*'
        var regexPattern = "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$";
        
        return Regex.IsMatch(fieldValue, regexPattern, RegexOptions.IgnoreCase);
    }

    protected override void Dispose(bool disposing)
    {
        if (!_disposed && disposing)
        {
            // Flush any remaining buffered events before disposing
            if (_initialized)
            {
                // Dispose must finish the flush synchronously, so it blocks on the async flush.
                // The flush runs before the lock is disposed because it needs that lock.
                FlushAsync().GetAwaiter().GetResult();
            }
            _writeLock.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        if (_disposed) return;
        // Flush any remaining buffered events before disposing
        if (_initialized)
        {
            // The flush runs before the lock and base disposal, because FlushAsync acquires the
            // lock and calls ThrowIfDisposed.
            await FlushAsync();
        }
        _writeLock.Dispose();
        await base.DisposeAsyncCore();
    }
}
