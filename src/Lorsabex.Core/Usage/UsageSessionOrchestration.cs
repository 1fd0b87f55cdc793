namespace Lorsabex.Core.Usage;

/// <summary>
/// Local-only runtime facts needed when starting a usage session.
///
/// The release-unit ownership flag is deliberately absent. Release-state orchestration derives it before calling this boundary.
/// </summary>
public sealed record UsageSessionStart(
    string SessionId,
    DateTimeOffset StartedAtUtc,
    string TimeZoneIdAtStart,
    string EngineId,
    string ModelId,
    string BackendId,
    string EffectiveLanguageCode,
    string AppVersion,
    bool PrivateMode);

/// <summary>
/// Timing facts known only when a usage session stops.
/// </summary>
public sealed record UsageSessionStop(
    string SessionId,
    DateTimeOffset StoppedAtUtc,
    double? CapturedAudioDurationSeconds,
    double? ActiveSpeechDurationSeconds);
