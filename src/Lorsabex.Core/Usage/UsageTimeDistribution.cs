/*
 * Splits one recorded usage session into per-local-hour buckets in a time zone and gives each
 * bucket its share of the session's audio, speech, word and time-saved totals, in proportion to
 * the recording time that falls in it. The public entry points resolve the zone. The private
 * Distribute checks or rebuilds the recording interval, then repeatedly asks FindNextBoundary for
 * the next instant whose GetIdentity key differs. A failure returns a result with no buckets and a
 * reason string.
 */
using System;
using System.Collections.Generic;

namespace Lorsabex.Core.Usage;

public sealed record UsageTimeBucket(DateOnly LocalDate, int Hour, TimeSpan UtcOffset, double IntervalSeconds, double? CapturedAudioSeconds, double? ActiveSpeechSeconds, double? WordCount, double? TimeSavedSeconds, UsageDistributionAvailability Availability);
public sealed record UsageTimeDistributionResult(string SessionId, string TimeZoneId, UsageDistributionAvailability Availability, IReadOnlyList<UsageTimeBucket> Buckets, string? UnavailableReason = null);
public static class UsageTimeDistribution
{
    public static UsageTimeDistributionResult Distribute(UsageSessionRecord session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The legacy-unknown marker falls back to the machine's local zone and marks results
        // Estimated. An id the system cannot find gives an unavailable result instead of an
        // exception.
        if (!TryResolveTimeZone(session.TimeZoneIdAtStart, out var zone, out var estimated)) return Unavailable(session, "time-zone-unavailable");
        return Distribute(session, zone, estimated);
    }
    public static UsageTimeDistributionResult Distribute(UsageSessionRecord session, TimeZoneInfo timeZone)
    {
        ArgumentNullException.ThrowIfNull(session); ArgumentNullException.ThrowIfNull(timeZone); return Distribute(session, timeZone, false);
    }
    private static UsageTimeDistributionResult Distribute(UsageSessionRecord session, TimeZoneInfo timeZone, bool estimatedTimeZone)
    {
        var availability = estimatedTimeZone ? UsageDistributionAvailability.Estimated : UsageDistributionAvailability.Exact;
        var start = session.RecordingStartedAtUtc; var end = session.RecordingStoppedAtUtc;
        // A missing or non-forward stop time is rebuilt by ending the interval at the completion
        // time, or else the stop time, and going back by the captured audio duration, or by active
        // speech if audio is absent. For example, completion at 10:30 with 600 s of audio gives
        // 10:20 to 10:30, marked Estimated.
        if (end is null || end <= start)
        {
            var duration = PositiveFinite(session.CapturedAudioDurationSeconds) ?? PositiveFinite(session.ActiveSpeechDurationSeconds);
            var observed = session.CompletedAtUtc ?? session.RecordingStoppedAtUtc;
            if (duration is null || observed is null) return Unavailable(session, end is null ? "recording-interval-unavailable" : "invalid-recording-interval");
            end = observed; start = observed.Value.AddSeconds(-duration.Value); availability = UsageDistributionAvailability.Estimated;
        }
        var duration2 = (end.Value - start).TotalSeconds;
        if (!double.IsFinite(duration2) || duration2 <= 0d) return Unavailable(session, "invalid-recording-interval");
        var result = new List<UsageTimeBucket>();
        var current = start;
        // Each pass emits one bucket from current to the next boundary, so the buckets cover start
        // to end with no gaps. For example, 10:45 to 11:15 local gives two 900 s buckets with
        // fraction 0.5, so 100 words become 50 and 50.
        while (current < end.Value)
        {
            var identity = GetIdentity(current, timeZone);
            var next = FindNextBoundary(current, end.Value, identity, timeZone);
            var interval = (next - current).TotalSeconds; var f = interval / duration2;
            result.Add(new(DateOnly.FromDateTime(identity.LocalDateTime), identity.LocalDateTime.Hour, identity.Offset, interval,
                Scale(session.CapturedAudioDurationSeconds, f), Scale(session.ActiveSpeechDurationSeconds, f), Scale(session.WordCount, f), Scale(session.TimeSavedSeconds, f), availability));
            current = next;
        }
        return new(session.SessionId, timeZone.Id, availability, result);
    }
    private static readonly TimeSpan BoundaryProbe = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Returns the first tick whose bucket identity differs from identity, or end if none differs
    /// before end. It steps forward in 15-minute probes to bracket the change, then bisects on UTC
    /// ticks, keeping low inside the bucket and high outside, until they are one tick apart.
    /// </summary>
    private static DateTimeOffset FindNextBoundary(DateTimeOffset start, DateTimeOffset end, BucketIdentity identity, TimeZoneInfo timeZone)
    {
        var lastSame = start;
        var probe = start + BoundaryProbe < end ? start + BoundaryProbe : end;
        while (probe < end && GetIdentity(probe, timeZone) == identity) { lastSame = probe; probe = probe + BoundaryProbe < end ? probe + BoundaryProbe : end; }
        if (GetIdentity(probe, timeZone) == identity) return end;
        var low = lastSame.UtcTicks; var high = probe.UtcTicks;
        while (high - low > 1L)
        {
            var median = low + (high - low) / 2L;
            if (GetIdentity(new(median, TimeSpan.Zero), timeZone) == identity) low = median;
            else high = median;
        }
        return new(high, TimeSpan.Zero);
    }
    private static BucketIdentity GetIdentity(DateTimeOffset instant, TimeZoneInfo timeZone)
    {
        var converted = TimeZoneInfo.ConvertTime(instant, timeZone);
        // The key is the local hour, truncated, together with the offset, so an hour repeated
        // after clocks fall back forms its own bucket.
        return new(new(converted.Year, converted.Month, converted.Day, converted.Hour, 0, 0, DateTimeKind.Unspecified), converted.Offset);
    }
    private static bool TryResolveTimeZone(string id, out TimeZoneInfo timeZone, out bool estimated)
    {
        if (string.Equals(id, "legacy-unknown", StringComparison.Ordinal)) { timeZone = TimeZoneInfo.Local; estimated = true; return true; }
        try { timeZone = TimeZoneInfo.FindSystemTimeZoneById(id); estimated = false; return true; }
        catch (TimeZoneNotFoundException) { } catch (InvalidTimeZoneException) { }
        timeZone = TimeZoneInfo.Utc; estimated = false; return false;
    }
    private static double? PositiveFinite(double? value) => value is > 0d and var v && double.IsFinite(v) ? value : null;
    /// <summary>
    /// A negative or non-finite total gives null for every bucket instead of a scaled value; zero
    /// scales to zero.
    /// </summary>
    private static double? Scale(double? value, double fraction) => value is >= 0d and var v && double.IsFinite(v) ? v * fraction : null;
    private static double? Scale(int? value, double fraction) => value is >= 0 ? value.Value * fraction : null;
    /// <summary>
    /// Echoes the session's stored zone id, not a resolved zone's id, and carries no buckets.
    /// </summary>
    private static UsageTimeDistributionResult Unavailable(UsageSessionRecord session, string reason) => new(session.SessionId, session.TimeZoneIdAtStart, UsageDistributionAvailability.Unavailable, Array.Empty<UsageTimeBucket>(), reason);
    private readonly record struct BucketIdentity(DateTime LocalDateTime, TimeSpan Offset);
}
