using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace Lorsabex.Core.Diagnostics;

/// <summary>
/// File-backed store behind <see cref="DebugLog"/>: a text log, an error log and a structured JSONL event log,
/// each rotated by size into a bounded number of archives, plus a bounded in-memory list of recent events.
/// </summary>
public sealed class DiagnosticLogStore
{
    private readonly object _gate = new();
    private readonly Queue<DiagnosticEvent> _recent = new();
    private readonly int _recentCapacity;
    private readonly long _maxFileBytes;
    private readonly int _retainedFiles;
    private readonly string _appVersion;
    private readonly string _releaseChannel;

    public DiagnosticLogStore(string? directoryPath, int recentCapacity, long maxFileBytes, int retainedFiles)
    {
        DirectoryPath = string.IsNullOrWhiteSpace(directoryPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lorsabex", "Diagnostics")
            : directoryPath;
        _recentCapacity = Math.Max(1, recentCapacity);
        _maxFileBytes = Math.Max(1, maxFileBytes);
        _retainedFiles = Math.Max(0, retainedFiles);
        _appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";
        var channel = Environment.GetEnvironmentVariable("LORSABEX_RELEASE_CHANNEL");
        _releaseChannel = string.IsNullOrWhiteSpace(channel) ? "unknown" : channel;
    }

    public event EventHandler<LogEntry>? LogWritten;

    public string DirectoryPath { get; }
    public string TextLogPath => Path.Combine(DirectoryPath, "debug.log");
    public string ErrorLogPath => Path.Combine(DirectoryPath, "errors.log");
    public string EventLogPath => Path.Combine(DirectoryPath, "events-current.jsonl");

    public void Write(
        string message,
        LogSeverity severity,
        LogCategory category,
        string? eventName = null,
        string? component = null,
        string? result = null,
        string? errorCode = null,
        IReadOnlyDictionary<string, string>? correlationIds = null,
        IReadOnlyDictionary<string, object?>? properties = null)
    {
        var redaction = DiagnosticRedactionStatus.Scrubbed;
        string scrubbed;
        Dictionary<string, object>? scrubbedProperties = null;
        try
        {
            scrubbed = LogScrubber.Scrub(message);
            if (properties is not null)
            {
                scrubbedProperties = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var (key, value) in properties)
                {
                    if (value is not null)
                        scrubbedProperties[key] = value is string text ? LogScrubber.Scrub(text) : value;
                }
            }
        }
        catch (Exception)
        {
            scrubbed = "[redaction-failed]";
            scrubbedProperties = null;
            redaction = DiagnosticRedactionStatus.Failed;
        }

        var diagnosticEvent = new DiagnosticEvent(
            string.IsNullOrWhiteSpace(eventName) ? "debug_log" : eventName,
            1,
            DateTimeOffset.UtcNow,
            Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency,
            severity,
            category,
            component ?? string.Empty,
            string.Empty,
            "app",
            Environment.CurrentManagedThreadId,
            _appVersion,
            _releaseChannel,
            Environment.OSVersion.VersionString,
            Environment.OSVersion.Version.Build.ToString(),
            result ?? string.Empty,
            errorCode ?? string.Empty,
            redaction,
            scrubbed,
            correlationIds,
            scrubbedProperties);

        lock (_gate)
        {
            _recent.Enqueue(diagnosticEvent);
            while (_recent.Count > _recentCapacity)
                _recent.Dequeue();

            var line = $"[{diagnosticEvent.UtcTimestamp.LocalDateTime:yyyy-MM-dd HH:mm:ss.fff}] [{severity}] [{category}] {scrubbed}";
            TryAppend(TextLogPath, line);
            if (severity >= LogSeverity.Error)
                TryAppend(ErrorLogPath, line);
            TryAppend(EventLogPath, Serialize(diagnosticEvent));
        }

        LogWritten?.Invoke(this, new LogEntry(diagnosticEvent.UtcTimestamp.LocalDateTime, severity, category, scrubbed, diagnosticEvent));
    }

    public IReadOnlyList<DiagnosticEvent> GetRecentEvents()
    {
        lock (_gate)
            return _recent.ToArray();
    }

    // A property value the serializer cannot write must not fail the caller: the event is kept without properties.
    private static string Serialize(DiagnosticEvent diagnosticEvent)
    {
        try
        {
            return JsonSerializer.Serialize(diagnosticEvent);
        }
        catch (Exception ex) when (ex is NotSupportedException or JsonException or InvalidOperationException)
        {
            return JsonSerializer.Serialize(diagnosticEvent with { Properties = null });
        }
    }

    private void TryAppend(string path, string line)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            var info = new FileInfo(path);
            if (info.Exists && info.Length >= _maxFileBytes)
                Rotate(path);
            File.AppendAllText(path, line + Environment.NewLine);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    // debug.log -> debug.1.log -> ... -> debug.N.log; the oldest archive beyond the retained count is deleted.
    private void Rotate(string path)
    {
        var directory = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        string Archive(int index) => Path.Combine(directory, $"{name}.{index}{extension}");

        if (_retainedFiles == 0)
        {
            File.Delete(path);
            return;
        }

        File.Delete(Archive(_retainedFiles));
        for (var index = _retainedFiles - 1; index >= 1; index--)
        {
            if (File.Exists(Archive(index)))
                File.Move(Archive(index), Archive(index + 1));
        }

        File.Move(path, Archive(1));
    }
}
