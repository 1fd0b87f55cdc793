/*
 * Provides a static logging front end whose calls all forward to one shared DiagnosticLogStore,
 * created lazily on first use. The store's directory comes from an environment variable when it is
 * set. Plain writes, diagnostic writes, the OnLog subscription, the log path queries and the
 * recent-entry snapshot all reach that same store. Recent events are wrapped into LogEntry records
 * with local-time timestamps.
 */
namespace Lorsabex.Core.Diagnostics;

public sealed record LogEntry(
    DateTime Timestamp,
    LogSeverity Severity,
    LogCategory Category,
    string Message,
    DiagnosticEvent DiagnosticEvent);

public static class DebugLog
{
    internal const string DiagnosticsDirectoryEnvironmentVariable = "LORSABEX_DIAGNOSTICS_DIRECTORY";
    /// <summary>
    /// Lazy defers creating the store until the first log call, path query or event subscription,
    /// so the environment variable is read only at that point. With Lazy's default thread-safety
    /// mode, concurrent first callers share a single instance.
    /// </summary>
    private static readonly Lazy<DiagnosticLogStore> StoreFactory = new(CreateStore);

    private static DiagnosticLogStore Store => StoreFactory.Value;

    public static event EventHandler<LogEntry>? OnLog
    {
        // Subscribing goes through Store, so adding a handler on its own forces the store to be
        // created.
        add => Store.LogWritten += value;
        remove => Store.LogWritten -= value;
    }

    public static void Log(string message, LogSeverity severity = LogSeverity.Info, LogCategory category = LogCategory.System)
    {
        Store.Write(message, severity, category);
    }

    public static void LogDiagnostic(
        string eventName,
        string message,
        LogSeverity severity = LogSeverity.Info,
        LogCategory category = LogCategory.System,
        string? component = null,
        string? result = null,
        string? errorCode = null,
        IReadOnlyDictionary<string, string>? correlationIds = null,
        IReadOnlyDictionary<string, object?>? properties = null)
    {
        Store.Write(
            message,
            severity,
            category,
            eventName,
            component,
            result,
            errorCode,
            correlationIds,
            properties);
    }

    /// <summary>
    /// A call that passes only a message binds to this overload rather than to the one with
    /// optional parameters, and it forwards Info and System explicitly.
    /// </summary>
    public static void Log(string message)
    {
        Log(message, LogSeverity.Info, LogCategory.System);
    }
    
    public static string GetLogPath() => Store.TextLogPath;
    public static string GetErrorLogPath() => Store.ErrorLogPath;
    internal static string GetDiagnosticsDirectory() => Store.DirectoryPath;
    
    public static IEnumerable<LogEntry> GetRecentLogs()
    {
        // Enumeration is deferred, so the store is queried only when the caller starts iterating.
        // Each entry converts the stored UTC time to local time and carries the raw event along as
        // DiagnosticEvent.
        foreach (var entry in Store.GetRecentEvents())
            yield return new LogEntry(entry.UtcTimestamp.LocalDateTime, entry.Severity, entry.Category, entry.Message, entry);
    }

    private static DiagnosticLogStore CreateStore()
    {
        var configuredDirectory = Environment.GetEnvironmentVariable(DiagnosticsDirectoryEnvironmentVariable);
        // A blank or whitespace value passes null as the directory, which leaves the choice to the
        // store. Both branches pass the same numeric limits.
        return string.IsNullOrWhiteSpace(configuredDirectory)
            ? new DiagnosticLogStore(null, 1000, 2097152L, 5)
            : new DiagnosticLogStore(configuredDirectory, 1000, 2097152L, 5);
    }
}
