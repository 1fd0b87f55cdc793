/*
 * Keeps a weekly usage streak in the app settings and turns it into a display message and icon.
 * UpdateStreak reads the last usage time, compares its week with the current clock's week, then
 * raises, keeps or resets WeeklyStreakCount. Every path that changes the settings ends with a save
 * through the store. GetStreakInfo only reads the stored count, so it reflects the last
 * UpdateStreak call.
 */
using Lorsabex.App.Windows.Controls;

namespace Lorsabex.App.Windows.Services;

public sealed class StreakService
{
    private readonly AppSettings _settings;
    private readonly AppSettingsStore _store;
    /// <summary>
    /// Clock source; the constructor falls back to DateTime.Now, so callers can supply a fixed
    /// clock.
    /// </summary>
    private readonly Func<DateTime> _nowProvider;

    public StreakService(AppSettings settings, AppSettingsStore store, Func<DateTime>? nowProvider = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _nowProvider = nowProvider ?? (() => DateTime.Now);
    }

    public StreakInfo GetStreakInfo()
    {
        var count = _settings.WeeklyStreakCount;
        var message = GetMotivationalMessage(count);
        // Fire shows only for a positive count; zero or a negative count uses the plain streak
        // icon.
        var icon = count > 0 ? HeroIconKind.Fire : HeroIconKind.Streak;
        return new StreakInfo { Count = count, Message = message, Icon = icon }; 
    }

    public void UpdateStreak()
    {
        var now = _nowProvider();
        var lastUsage = _settings.LastUsageDate;

        // First recorded use starts the streak at one week.
        if (lastUsage is null)
        {
            _settings.WeeklyStreakCount = 1;
            _settings.LastUsageDate = now;
            _store.Save(_settings);
            return;
        }

        var currentWeek = GetIso8601WeekOfYear(now);
        var currentYear = now.Year;
        var lastWeek = GetIso8601WeekOfYear(lastUsage.Value);
        var lastYear = lastUsage.Value.Year;

        // The Monday comparison catches an ISO week that spans New Year, where the calendar years
        // differ but the week is the same; either match only refreshes the timestamp without
        // touching the count.
        if ((currentYear == lastYear && currentWeek == lastWeek) ||
            GetMondayOfUsage(now) == GetMondayOfUsage(lastUsage.Value))
        {
            _settings.LastUsageDate = now;
            _store.Save(_settings);
            return;
        }

        // A gap of more than one week, or a last usage later than now (negative gap), resets the
        // streak to 1 rather than 0, because the current week counts.
        if (IsNextCalendarWeek(lastUsage.Value, now))
        {
            _settings.WeeklyStreakCount++;
        }
        else
        {
            _settings.WeeklyStreakCount = 1;
        }

        _settings.LastUsageDate = now;
        _store.Save(_settings);
    }

    private bool IsNextCalendarWeek(DateTime last, DateTime current)
    {
        var lastMonday = GetMondayOfUsage(last);
        var currentMonday = GetMondayOfUsage(current);
        // Both Mondays are midnight values, so consecutive weeks differ by exactly 7.0 days.
        return (currentMonday - lastMonday).TotalDays == 7;
    }

    private DateTime GetMondayOfUsage(DateTime date)
    {
        // Days back to Monday, wrapped into 0–6: Sunday (0) gives (7 + 0 - 1) % 7 = 6, and
        // Wednesday (3) gives 2.
        var delta = (7 + ((int)date.DayOfWeek - (int)DayOfWeek.Monday)) % 7;
        // Date drops the time of day so Mondays from different hours compare equal.
        return date.AddDays(-delta).Date;
    }

    private int GetIso8601WeekOfYear(DateTime time)
    {
        // Standard algorithm for ISO 8601 week numbering.
        var day = System.Globalization.CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(time);
        // Moving Monday–Wednesday to Thursday–Saturday of the same week keeps GetWeekOfYear from
        // giving late-December days a week 53 that ISO places in week 1.
        if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday)
        {
            time = time.AddDays(3);
        }

        return System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(
            time, 
            System.Globalization.CalendarWeekRule.FirstFourDayWeek, 
            DayOfWeek.Monday);
    }

    private string GetMotivationalMessage(int count)
    {
        // Exact milestones are checked first, so 52 gets its own line before the yearly rule
        // below.
        if (count == 0) return "Start your journey today!";
        if (count == 1) return "First week down! Keep it going.";
        if (count == 2) return "Two weeks in a row! You're on a roll.";
        if (count == 3) return "Three weeks! Consistency is key.";
        if (count == 4) return "One month straight? Amazing.";
        if (count == 8) return "Two months in a row! Incredible dedication.";
        if (count == 12) return "Three months! You've made this a habit.";
        if (count == 16) return "Four months! Your productivity is soaring.";
        if (count == 20) return "Five months! You're a power user now.";
        if (count == 26) return "Half a year! That's a legendary commitment.";
        if (count == 30) return "Seven months! Still going strong.";
        if (count == 34) return "Eight months! You're mastering your workflow.";
        if (count == 39) return "Nine months! Nearly a full year of excellence.";
        if (count == 43) return "Ten months! You're in the elite tier.";
        if (count == 47) return "Eleven months! The big milestone is close.";
        if (count == 52) return "ONE FULL YEAR! You are an absolute legend.";

        // Beyond 52, whole years win over months: 104 gives "2 YEARS!", 56 gives "14 months".
        if (count > 52 && count % 52 == 0)
        {
            int years = count / 52;
            return $"{years} YEARS! You are the ultimate master of Lorsabex.";
        }

        if (count > 52 && count % 4 == 0)
        {
            int months = count / 4;
            return $"{months} months of excellence! Your consistency is world-class.";
        }

        // Fallback by range for non-milestone counts: 30+ odd values such as 53 hit this line, 13
        // gives "becoming a pro", and 5 or a negative count reaches the last line.
        if (count > 26) return $"{count} weeks streak! You're in the top 1% of users.";
        if (count > 12) return $"{count} weeks! You're becoming a pro.";
        return $"{count} weeks streak! Keep up the great work.";
    }
}
