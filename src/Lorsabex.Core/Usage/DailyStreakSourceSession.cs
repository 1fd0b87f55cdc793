namespace Lorsabex.Core.Usage;

/// <summary>One terminal completed session as read for the daily streak projection.</summary>
public sealed record DailyStreakSourceSession(
    string SessionId,
    DateTimeOffset? CompletedAtUtc,
    string TimeZoneIdAtStart,
    int? WordCount,
    double? TimeSavedSeconds,
    UsageRecordPrecision Precision);
