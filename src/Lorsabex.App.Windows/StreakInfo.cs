/*
 * Decides whether an evening streak reminder should be shown: CanCheck applies the settings gates,
 * the 17 to 21 hour window and a once-per-day check, and each ShouldNotify overload adds checks on
 * a daily or workday streak result. StreakInfo carries a count, message and icon.
 */
using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.Services;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows;

public static class StreakReminderPolicy
{
    public const int StartHour = 17;
    public const int EndHour = 21;

    /// <summary>
    /// Hours run from 17 inclusive to 21 exclusive, so 20:59 passes and 21:00 fails. A last-shown
    /// value that is missing or not in yyyy-MM-dd form counts as never shown; a parsed date on or
    /// after today blocks the check.
    /// </summary>
    public static bool CanCheck(AppSettings settings, DateTime localNow)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var today = DateOnly.FromDateTime(localNow);
        return settings.StreakRemindersEnabled
            && settings.OnboardingCompleted
            && settings.CollectPersonalUsage
            && !settings.PrivateMode
            && localNow.Hour is >= StartHour and < EndHour
            && (!DateOnly.TryParseExact(
                    settings.StreakReminderLastShownLocalDate,
                    "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var lastShown)
                || lastShown < today);
    }

    public static bool ShouldNotify(
        AppSettings settings,
        DateTime localNow,
        DailyStreakSummary summary)
    {
        ArgumentNullException.ThrowIfNull(summary);
        // Requires a summary built for the same local date and a positive current streak; a
        // summary for yesterday returns false even if the streak is otherwise at risk.
        if (!CanCheck(settings, localNow) || summary.Today != DateOnly.FromDateTime(localNow)
            || summary.CurrentCalendarDayStreak is not > 0)
            return false;
        // A recorded no-session break is continued by selected freezes even
        // when it sits on today's own date. Ordinary pending coverage before
        // its window closes remains the only protected state.
        return DailyStreakProjection.DayOrNoRecordedUsage(summary, summary.Today).Qualification
            is DailyStreakQualification.BelowThreshold or DailyStreakQualification.NoQualifyingUsageRecorded;
    }

    public static bool ShouldNotify(
        AppSettings settings,
        DateTime localNow,
        WorkdayStreakSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var today = DateOnly.FromDateTime(localNow);
        // Only a streak with at least one active day and an Active, at-risk or Protected status
        // can trigger a reminder.
        if (!CanCheck(settings, localNow) || snapshot.Activity.Today != today
            || snapshot.Workday.CurrentActiveDays <= 0
            || snapshot.Workday.Status is not (WorkdayStreakStatus.Active or WorkdayStreakStatus.AtRiskCovered or WorkdayStreakStatus.AtRiskUncovered
                or WorkdayStreakStatus.Protected))
            return false;
        // This is the last entry for today; if there is none, neither condition below holds and no
        // reminder is sent.
        var todayDay = snapshot.Workday.Days
            .LastOrDefault(day => day.LocalDate == today);
        // A recorded no-session break remains injured and protectable at
        // window close even on today's own date; the freeze is the recovery
        // path.
        return todayDay?.Status is WorkdayStreakDayStatus.Pending
            || (todayDay?.Status is WorkdayStreakDayStatus.Protected
                && DailyStreakProjection.DayOrNoRecordedUsage(snapshot.Activity, today)
                        .Qualification
                    is DailyStreakQualification.BelowThreshold
                        or DailyStreakQualification.NoQualifyingUsageRecorded);
    }
}

public sealed class StreakInfo
{
    public int                   Count   { get; init; }
    public string                Message { get; init; } = string.Empty;
    public HeroIconKind          Icon    { get; init; } = HeroIconKind.Fire;
}
