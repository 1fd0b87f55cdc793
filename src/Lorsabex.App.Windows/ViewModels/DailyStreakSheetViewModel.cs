/*
 * Turns streak data into the text, flags, calendar cells and milestone entries that a streak sheet
 * binds to. The data comes either as a workday snapshot (an activity summary plus a workday
 * result) or as a daily summary alone. Each Update overload stores its inputs in fields, replaces
 * Summary, recomputes potential savings, and decides whether a newly reached tier should raise an
 * unlock announcement. It then raises change notifications for every derived property. Nearly
 * every getter first checks whether a workday result is held and, if so, uses workday data;
 * otherwise it uses the daily summary. Derived values are recomputed on every read, the calendar
 * included.
 */
using System.Globalization;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>Presents immutable workday or retained daily streak progress without mutating source data.</summary>
public sealed class DailyStreakSheetViewModel : ViewModelBase
{
    /// <summary>
    /// Maps tier ids to display names. Every id in DailyStreakSummary.Tiers must have an entry
    /// here, because the indexer lookups throw KeyNotFoundException for a missing key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TierNames =
        new Dictionary<string, string>
        {
            ["spark"] = "Spark",
            ["flame"] = "Flame",
            ["blaze"] = "Blaze",
            ["inferno"] = "Inferno",
            ["phoenix"] = "Phoenix",
            ["eternal"] = "Eternal Flame",
        };

    private DailyStreakSummary? _summary;
    /// <summary>
    /// A non-null value selects workday mode for every getter. The snapshot overload of Update sets
    /// it, and the summary overload clears it back to daily mode.
    /// </summary>
    private WorkdayStreakResult? _workday;
    private bool _isLoading;
    private bool _hasError;
    private string _errorMessage = string.Empty;
    /// <summary>
    /// Holds the value passed to Update. It is only formatted, never derived here.
    /// </summary>
    private int _weeklyStreak;
    private bool _collectionAvailable;
    /// <summary>
    /// Sets the displayed calendar month and the evening hour check in StatusText. It comes from
    /// the caller, not from summary.Today, so the month shown can differ from the summary's day.
    /// </summary>
    private DateTime _localNow;
    /// <summary>
    /// Holds the default prompt, which both Update overloads restore on every refresh.
    /// </summary>
    private string _selectedMilestoneDetail = "Select a flame milestone to see its progress.";
    private string _latestUnlockText = string.Empty;
    /// <summary>
    /// Set when Update announces a new tier. It is cleared either by TryConsumeUnlockAnimation or
    /// when the announcement expires.
    /// </summary>
    private bool _unlockAnimationPending;
    /// <summary>
    /// Together with _unlockDays, records which day and tier produced the current announcement.
    /// Later refreshes on the same day keep it until the run falls below that tier.
    /// </summary>
    private DateOnly? _unlockDate;
    private int _unlockDays;
    /// <summary>
    /// Null when StreakPotentialSavings.Calculate finds too little support. HasPotentialSavings and
    /// both savings texts then go empty.
    /// </summary>
    private StreakPotentialSavingsEstimate? _potentialSavings;

    /// <summary>Gets immutable activity evidence.</summary>
    public DailyStreakSummary? Summary
    {
        get => _summary;
        private set
        {
            // The rest of the presentation is notified only when SetProperty reports a change.
            // Update still calls NotifyPresentation itself afterwards.
            if (SetProperty(ref _summary, value))
                NotifyPresentation();
        }
    }

    /// <summary>Gets immutable workday progression, when available.</summary>
    public WorkdayStreakResult? Workday => _workday;

    /// <summary>Gets the immutable value used to capture a data-backed share surface.</summary>
    public WorkdayStreakSnapshot? ShareSnapshot =>
        Summary is { } activity && _workday is { } workday ? new(activity, workday) : null;

    /// <summary>Gets or internally sets whether authoritative activity data is being refreshed.</summary>
    public bool IsLoading { get => _isLoading; internal set => SetProperty(ref _isLoading, value); }

    /// <summary>Gets or internally sets whether authoritative evidence failed to load.</summary>
    public bool HasError { get => _hasError; internal set { if (SetProperty(ref _hasError, value)) OnPropertyChanged(nameof(IsReady)); } }

    /// <summary>Gets or internally sets the hidden automation status when HasError is true.</summary>
    public string ErrorMessage { get => _errorMessage; internal set => SetProperty(ref _errorMessage, value); }

    /// <summary>Gets generated spoken detail for the selected tier; milestone selection is UI-only.</summary>
    public string SelectedMilestoneDetail { get => _selectedMilestoneDetail; private set => SetProperty(ref _selectedMilestoneDetail, value); }

    /// <summary>Gets a one-time status announcement for a newly reached milestone.</summary>
    public string LatestUnlockText { get => _latestUnlockText; private set { if (SetProperty(ref _latestUnlockText, value)) OnPropertyChanged(nameof(HasUnlockAnnouncement)); } }

    /// <summary>Gets whether LatestUnlockText contains a status announcement.</summary>
    public bool HasUnlockAnnouncement => !string.IsNullOrEmpty(LatestUnlockText);

    /// <summary>Gets whether measured activity and a successful refresh are available.</summary>
    public bool IsReady => Summary is not null && !HasError;

    /// <summary>Gets the active workday streak headline.</summary>
    public string Headline => _workday is { } workday
        ? workday.CurrentActiveDays == 0 ? "Your workday streak starts here" : $"{workday.CurrentActiveDays}-workday streak"
        : Summary?.CurrentCalendarDayStreak is { } currentDays
            ? currentDays == 0
                ? Summary!.RecordedDays.Count == 0 ? "Your daily streak starts here" : "Start a new daily streak"
                : $"{currentDays}-day streak"
            : "Daily streak unavailable";

    /// <summary>Gets the permanent plain-text workday or retained-streak status.</summary>
    public string StatusText
    {
        get
        {
            var summary = Summary;
            if (summary is null)
                return string.Empty;

            // Workday progression is the sole source of truth once available.
            if (_workday is { } workday)
            {
                // A tracked workday after summary.Today means the local date moved backwards. This
                // message takes precedence over every other workday status.
                if (workday.Days.Any(day => day.LocalDate > summary.Today))
                    return "Your saved workday run is preserved while the local date catches up after a timezone change.";

                // If several entries share today's date, the last one wins. Null means today is
                // not tracked yet.
                var todayStatus = workday.Days.LastOrDefault(day => day.LocalDate == summary.Today)?.Status;
                var todayWords = DailyStreakProjection.DayOrNoRecordedUsage(summary, summary.Today).RecordedWords;
                // The checks run in priority order: rest, active, unavailable or collection off,
                // pending evidence, at risk, pending. An at-risk run with 30 words recorded today
                // reads "Today is at risk. 30 of 50 completed words recorded."
                if (todayStatus == WorkdayStreakDayStatus.Rest)
                    return "Rest day. Your workday streak stays in place.";
                if (todayStatus == WorkdayStreakDayStatus.Active)
                    return "Workday complete. Your streak has advanced.";
                if (todayStatus == WorkdayStreakDayStatus.Unavailable || !_collectionAvailable)
                    return "Usage collection is off. This date will not spend a freeze.";
                if (workday.Status == WorkdayStreakStatus.PendingEvidence)
                    return "Some recorded activity cannot be confirmed. This date is awaiting verification.";
                if (workday.Status is WorkdayStreakStatus.AtRiskUncovered or WorkdayStreakStatus.AtRiskCovered)
                    return $"Today is at risk. {todayWords:N0} of 50 completed words recorded.";
                if (todayStatus == WorkdayStreakDayStatus.Pending)
                    return $"Today is in progress. {todayWords:N0} of 50 completed words recorded.";
                return workday.CurrentActiveDays > 0
                    ? "Your workday streak is protected. Record 50 words on the next workday."
                    : "Record 50 completed words on a workday to begin.";
            }

            // In daily mode, a null calendar-day streak means the run cannot be confirmed. No
            // other daily message is then shown.
            if (summary.CurrentCalendarDayStreak is null)
                return "This run cannot be confirmed from incomplete retained usage.";

            var todayProjection = DailyStreakProjection.DayOrNoRecordedUsage(summary, summary.Today);
            if (todayProjection.Qualification == DailyStreakQualification.Qualified)
                return "You’re building a voice-first habit.";
            if (!_collectionAvailable)
                return "Private Mode or usage collection is off. Unrecorded activity cannot qualify.";
            if (IsStreakProtected)
                return "Streak protected. Your freeze covered yesterday. Record 50 completed words today to continue.";
            // The evening nudge applies only to a live run from local hour 17 onward. Before then
            // the code falls through to the neutral progress messages below.
            if (summary.CurrentCalendarDayStreak > 0 && _localNow.Hour >= 17)
                return todayProjection.RecordedWords > 0
                    ? $"Keep your streak going today. {todayProjection.RecordedWords:N0} of 50 completed words recorded."
                    : "Keep your streak going today.";
            if (todayProjection.Qualification == DailyStreakQualification.Unknown)
                return "Today’s recorded activity cannot be confirmed.";
            if (todayProjection.RecordedWords > 0)
                return $"{todayProjection.RecordedWords:N0} of 50 completed words recorded today.";
            return summary.CurrentCalendarDayStreak > 0
                ? "Today is still in progress. Record 50 completed words to continue."
                : "Record 50 completed words in a calendar day to begin.";
        }
    }

    /// <summary>Gets whether today was covered by an automatic saved daily-streak freeze.</summary>
    public bool IsStreakProtected
    {
        get
        {
            if (_workday is { } workday)
            {
                // In workday mode a freeze still counts as current when no Active or Missed day
                // comes after the last Protected day. Later Rest or Pending days keep it in force.
                var last = workday.Days.LastOrDefault(day => day.Status == WorkdayStreakDayStatus.Protected);
                return last is not null && !workday.Days.Any(day => day.LocalDate > last.LocalDate && day.Status is WorkdayStreakDayStatus.Active or WorkdayStreakDayStatus.Missed);
            }

            var summary = Summary;
            // In daily mode, yesterday must be in ProtectedDates and the run must be live. Today
            // must also still be below the threshold or have no qualifying usage, so qualifying
            // today ends the protected state.
            return summary is not null
                && summary.CurrentCalendarDayStreak > 0
                && summary.ProtectedDates.Contains(summary.Today.AddDays(-1))
                && DailyStreakProjection.DayOrNoRecordedUsage(summary, summary.Today).Qualification
                    is DailyStreakQualification.BelowThreshold or DailyStreakQualification.NoQualifyingUsageRecorded;
        }
    }

    /// <summary>Gets the currently attained tier identifier from the immutable projected run.</summary>
    public string? CurrentTierId
    {
        get
        {
            // The highest tier whose day count the run meets. A default tier with a null Id counts
            // as no match. For example, with tiers at 3 and 7 days, a run of 5 yields the 3-day
            // tier's id, and a run of 0 yields null.
            var tierId = _workday is { } workday
                ? DailyStreakSummary.Tiers.LastOrDefault(tier => tier.Days <= workday.CurrentActiveDays).Id
                : Summary?.CurrentTierId;
            // A ":frozen" suffix is added to a real tier id only while the streak is protected. A
            // null id stays null, so HasCurrentTier is unaffected.
            return tierId is null || !IsStreakProtected
                ? tierId
                : tierId + ":frozen";
        }
    }

    /// <summary>Gets a literal accessibility description for the rendered tier artwork.</summary>
    public string CurrentFlameAccessibleName => IsStreakProtected
        ? "Protected workday streak flame illustration"
        : "Workday streak flame illustration";

    /// <summary>Gets whether the current shield emblem should be displayed.</summary>
    public bool HasCurrentTier => CurrentTierId is not null;

    /// <summary>Gets the current freeze inventory wording.</summary>
    public string FreezeBalanceText => _workday is { } workday
        ? $"{workday.FreezeCredits} {(workday.FreezeCredits == 1 ? "freeze" : "freezes")} ready"
        : Summary is { } summary ? $"{summary.AvailableFreezes} {(summary.AvailableFreezes == 1 ? "freeze" : "freezes")} ready" : string.Empty;

    /// <summary>Gets the policy-specific earning and balance disclosure.</summary>
    public string FreezeRuleText => _workday is not null
        ? $"One starter freeze after your first active workday. Earn another after every 5 more active workdays ({_workday.ActiveDaysTowardNextFreeze} of 5); hold up to 2. A missed workday automatically uses one freeze after a 10-minute sync grace. Protected and rest days do not advance the run."
        : "Earn one freeze for every 7 qualifying days, hold up to 2. A freeze automatically protects a recorded missed day in an active run; it does not count as an active day.";

    /// <summary>Gets whether current or retained evidence supports a share preview.</summary>
    public bool HasShareableAchievement
    {
        get
        {
            // A null longest value compares as false, so the sheet offers a share preview only
            // after a run of at least one day.
            var longest = _workday?.LongestActiveDays ?? Summary?.LongestVerifiedRetainedStreak;
            return longest >= 1;
        }
    }

    /// <summary>Gets the next tier wording from immutable workday or retained data.</summary>
    public string NextMilestoneText
    {
        get
        {
            if (_workday is { } workday)
            {
                // Uses the first tier above the current run. For example, 5 active workdays and a
                // next tier at 7 read "2 active workdays until …". The workday wording is always
                // plural.
                var next = DailyStreakSummary.Tiers.FirstOrDefault(tier => tier.Days > workday.CurrentActiveDays);
                return next.Id is null
                    ? "All flame milestones reached."
                    : $"{next.Days - workday.CurrentActiveDays} active workdays until {TierNames[next.Id]}.";
            }

            if (Summary is not { } summary)
                return string.Empty;
            if (summary.CurrentCalendarDayStreak is null)
                return "The next milestone is unavailable until your run can be confirmed.";
            // This check comes before the zero-run check. A summary with no next tier therefore
            // reports all milestones reached even while the run is zero.
            if (summary.NextTierId is null || summary.DaysToNextTier is null)
                return "All flame milestones reached.";
            if (summary.CurrentCalendarDayStreak == 0)
                return "50 completed words unlock Spark.";
            var days = summary.DaysToNextTier.Value;
            return $"{days} active {(days == 1 ? "day" : "days")} until {TierNames[summary.NextTierId]}.";
        }
    }

    /// <summary>Gets the visible calendar month.</summary>
    public string MonthLabel =>
        _localNow.ToString("MMMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>Gets retained-layer month totals without changing progression.</summary>
    public string QualifiedDaysThisMonthText
    {
        get
        {
            if (Summary is not { } summary)
                return string.Empty;

            if (_workday is { } workday)
            {
                // The earliest tracked workday divides retained history from workday tracking.
                // With no tracked days, today is the boundary.
                var firstTracked = workday.Days.Count == 0
                    ? summary.Today
                    : workday.Days.Min(day => day.LocalDate);
                // Counts qualified retained weekdays before tracking began, plus Active tracked
                // days, both in the month of _localNow. Each date is counted by one source only,
                // so none is counted twice.
                var activeDays = summary.RecordedDays.Count(day =>
                        day.LocalDate < firstTracked
                        && day.LocalDate.Year == _localNow.Year
                        && day.LocalDate.Month == _localNow.Month
                        && day.LocalDate.DayOfWeek is >= DayOfWeek.Monday and <= DayOfWeek.Friday
                        && day.Qualification == DailyStreakQualification.Qualified)
                    + workday.Days.Count(day =>
                        day.LocalDate.Year == _localNow.Year
                        && day.LocalDate.Month == _localNow.Month
                        && day.Status == WorkdayStreakDayStatus.Active);
                return $"{activeDays} active {(activeDays == 1 ? "workday" : "workdays")} this month";
            }

            // Daily mode counts only qualified days up to summary.Today in the displayed month.
            var qualifiedDays = summary.RecordedDays.Count(day =>
                day.LocalDate.Year == _localNow.Year
                && day.LocalDate.Month == _localNow.Month
                && day.LocalDate <= summary.Today
                && day.Qualification == DailyStreakQualification.Qualified);
            return $"{qualifiedDays} qualifying {(qualifiedDays == 1 ? "day" : "days")} this month";
        }
    }

    /// <summary>Gets weekly streak wording.</summary>
    public string WeeklyStreakText => $"{_weeklyStreak} {(_weeklyStreak == 1 ? "week" : "weeks")}";

    /// <summary>Gets retained record wording.</summary>
    public string RetainedRecordText => _workday is { } workday
        ? $"{workday.LongestActiveDays} {(workday.LongestActiveDays == 1 ? "day" : "days")}"
        : Summary is { } summary
        ? $"{summary.LongestVerifiedRetainedStreak} {(summary.LongestVerifiedRetainedStreak == 1 ? "day" : "days")}"
        : "—";

    /// <summary>Gets cautiously rounded monthly reclaimed time.</summary>
    public string ReclaimedText
    {
        get
        {
            if (Summary is not { } summary)
                return "—";

            // Only days in the displayed month, up to today, with a known estimate are summed.
            // Days with a null estimate are skipped rather than counted as zero.
            var estimates = summary.RecordedDays
                .Where(day =>
                    day.LocalDate.Year == _localNow.Year
                    && day.LocalDate.Month == _localNow.Month
                    && day.LocalDate <= summary.Today
                    && day.EstimatedReclaimedSeconds is not null)
                .ToArray();
            // The total in seconds is shown as minutes to one decimal. For example, 90 + 150
            // seconds gives "4.0 min". With no estimates the text is a dash.
            return estimates.Length == 0
                ? "—"
                : $"{estimates.Sum(day => day.EstimatedReclaimedSeconds!.Value) / 60.0:N1} min";
        }
    }

    /// <summary>Gets the transitional daily-streak measurement basis.</summary>
    public string CoverageText => _workday is not null
        ? "Verified from saved activity since workday tracking began. Older verified activity may be carried into the migration baseline."
        : Summary is { } summary
        ? (summary.IsLongestRetainedStreakExact
            ? "Verified from saved activity."
            : "Verified from saved activity; older or incomplete records may extend it.")
            + (summary.RecordedDays.Any(day =>
                day.LocalDate.Year == _localNow.Year
                && day.LocalDate.Month == _localNow.Month
                && day.Evidence != DailyStreakEvidence.Exact)
                ? " Some monthly activity could not be fully measured."
                : string.Empty)
        : string.Empty;

    /// <summary>Gets cautious basis and limitation wording for the reclaimed estimate.</summary>
    public string ReclaimedSupportText
    {
        get
        {
            if (Summary is not { } summary)
                return string.Empty;

            // The checks run in order. An empty month comes first, then a month with no estimate
            // at all, then whether any evidence is inexact.
            var measuredDays = summary.RecordedDays
                .Where(day =>
                    day.LocalDate.Year == _localNow.Year
                    && day.LocalDate.Month == _localNow.Month
                    && day.LocalDate <= summary.Today)
                .ToArray();
            if (measuredDays.Length == 0)
                return "No completed usage recorded this month.";
            if (measuredDays.All(day => day.EstimatedReclaimedSeconds is null))
                return "No eligible time estimate is available for this month.";

            return (measuredDays.Any(static day => day.Evidence != DailyStreakEvidence.Exact)
                    ? "Sum of available session estimates; some estimates are missing."
                    : "Sum of available session estimates.")
                + " Compared with typing at 190 characters per minute; editing time is excluded.";
        }
    }

    /// <summary>Gets whether sufficiently supported monthly hypothetical savings are available.</summary>
    public bool HasPotentialSavings => _potentialSavings is not null;

    /// <summary>Gets rounded monthly savings when sufficiently supported.</summary>
    public string PotentialSavingsText => _potentialSavings is not { } savings
        ? string.Empty
        : $"≈{savings.HypotheticalSeconds / 60.0:N1} min";

    /// <summary>Gets mandatory non-observed method and non-comparability wording for savings.</summary>
    public string PotentialSavingsMethodText => _potentialSavings is { } savings
        ? $"Recent average: {savings.AverageReferenceDaySeconds / 60.0:N1} estimated min across {savings.ReferenceDays} fully measured qualifying days in the past 28 completed days. "
            + $"Average × {savings.DaysWithoutCompletedUsage} days with no completed usage recorded "
            + "after the first reference day. Shown only with at least seven reliable dates. Today, protected days, collection-off dates, uncertain records, and below-threshold activity are excluded. This is hypothetical, not time lost; editing time is not measured."
        : string.Empty;

    /// <summary>Gets the culture-ordered weekday headings for the local graphical calendar grid.</summary>
    public IReadOnlyList<string> WeekdayLabels
    {
        get
        {
            // Rotates the seven day names to start at the culture's first day. With Monday (1)
            // first, offsets 0–6 map to 1,2,…,6,0, giving Monday through Sunday.
            var first = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            return Enumerable.Range(0, 7)
                .Select(offset => CultureInfo.CurrentCulture.DateTimeFormat
                    .GetAbbreviatedDayName((DayOfWeek)(((int)first + offset) % 7)))
                .ToArray();
        }
    }

    /// <summary>Gets dates, optional graphical decorations, and screen-reader status text.</summary>
    public IReadOnlyList<StreakCalendarCell> CalendarDays => BuildCalendar();

    /// <summary>Gets selectable graphical milestones derived from immutable activity data.</summary>
    public IReadOnlyList<StreakMilestone> Milestones => DailyStreakSummary.Tiers.Select((tier, index) =>
    {
        // Each milestone counts as reached when the longest run, workday or retained, meets its
        // day count. With no data, the null comparison is false and the progress value falls back
        // to 0.
        var detail = TierNames[tier.Id];
        var longest = _workday?.LongestActiveDays ?? Summary?.LongestVerifiedRetainedStreak;
        return new StreakMilestone(tier.Id, detail, tier.Days, longest >= tier.Days,
            _workday?.LongestActiveDays ?? Summary?.LongestVerifiedRetainedStreak ?? 0);
    }).ToArray();

    /// <summary>Updates immutable activity evidence and recomputes all displayed derivatives.</summary>
    public void Update(WorkdayStreakSnapshot snapshot, int weeklyStreak, bool collectionAvailable, DateTime localNow) {
        // The snapshot is required, and its Workday and Activity values are used without further
        // checks.
        ArgumentNullException.ThrowIfNull(snapshot);
        // When no workday result is held yet, the new longest value stands in for the previous
        // one. That makes no tier count as newly crossed, so the first snapshot or a switch from
        // daily mode never announces an unlock.
        var previousLongest = _workday?.LongestActiveDays ?? snapshot.Workday.LongestActiveDays;
        _workday = snapshot.Workday;
        _weeklyStreak = weeklyStreak;
        _collectionAvailable = collectionAvailable;
        _localNow = localNow;
        SelectedMilestoneDetail = "Select a flame milestone to see its progress.";
        HasError = false;
        // Summary is replaced after _workday and the other fields are set, so the notifications it
        // raises read the new state.
        Summary = snapshot.Activity;
        _potentialSavings = StreakPotentialSavings.Calculate(snapshot.Activity, collectionAvailable);
        // A tier counts only if the record just crossed it and the current run also reaches it. A
        // record set in an earlier run is not announced. When several tiers are crossed at once,
        // LastOrDefault takes the highest. For example, previous 6 and new longest 7 with a
        // current run of 7 announce a 7-day tier.
        var newlyReached = DailyStreakSummary.Tiers.LastOrDefault(tier => previousLongest < tier.Days
            && snapshot.Workday.LongestActiveDays >= tier.Days
            && snapshot.Workday.CurrentActiveDays >= tier.Days);
        if (newlyReached.Id is not null)
        {
            LatestUnlockText = $"{TierNames[newlyReached.Id]} unlocked. {newlyReached.Days}-workday streak milestone.";
            _unlockDate = snapshot.Activity.Today;
            _unlockDays = newlyReached.Days;
            _unlockAnimationPending = true;
        }
        else if (_unlockDate != snapshot.Activity.Today || snapshot.Workday.CurrentActiveDays < _unlockDays)
        {
            LatestUnlockText = string.Empty;
            _unlockDate = null;
            _unlockDays = 0;
            _unlockAnimationPending = false;
        }
        NotifyPresentation();
    }

    /// <summary>Updates immutable activity evidence and recomputes all displayed derivatives.</summary>
    public void Update(DailyStreakSummary summary, int weeklyStreak, bool collectionAvailable, DateTime localNow)
    {
        // Cleared first so every getter, including those the Summary setter notifies, takes the
        // daily path.
        _workday = null;
        var previous = Summary;
        // An unlock is considered only when there was a previous summary, the day has not moved
        // backwards, and the run is known. Otherwise the default tier, with its null Id, means no
        // announcement.
        var newlyReached = previous is not null
            && summary.Today >= previous.Today
            && summary.CurrentCalendarDayStreak is { } currentRun
                ? DailyStreakSummary.Tiers.LastOrDefault(tier => previous.LongestVerifiedRetainedStreak < tier.Days
                    && summary.LongestVerifiedRetainedStreak >= tier.Days
                    && currentRun >= tier.Days)
                : default;
        _weeklyStreak = weeklyStreak;
        _collectionAvailable = collectionAvailable;
        _localNow = localNow;
        SelectedMilestoneDetail = "Select a flame milestone to see its progress.";
        HasError = false;
        Summary = summary;
        _potentialSavings = StreakPotentialSavings.Calculate(summary, collectionAvailable);
        if (newlyReached.Id is not null)
        {
            LatestUnlockText = $"{TierNames[newlyReached.Id]} unlocked. {newlyReached.Days}-day daily streak milestone.";
            _unlockDate = summary.Today;
            _unlockDays = newlyReached.Days;
            _unlockAnimationPending = true;
        }
        else if (_unlockDate != summary.Today || summary.CurrentCalendarDayStreak is not { } unlockedRun || unlockedRun < _unlockDays)
        {
            LatestUnlockText = string.Empty;
            _unlockDate = null;
            _unlockDays = 0;
            _unlockAnimationPending = false;
        }
        NotifyPresentation();
    }

    /// <summary>
    /// Returns true once for a current session's newly reached tier.
    /// Refreshing the data later cannot replay the same historical unlock.
    /// </summary>
    public bool TryConsumeUnlockAnimation()
    {
        // The animation flag is one-shot: only the first call after an announcement returns true.
        // Refreshes on the same day do not set it again unless a new tier is crossed.
        if (!_unlockAnimationPending)
            return false;
        _unlockAnimationPending = false;
        return true;
    }

    /// <summary>Updates generated spoken detail for the selected tier; milestone selection interface only.</summary>
    public void SelectMilestone(StreakMilestone milestone)
    {
        // Copies the milestone's Detail, which Milestones fills with the tier's display name.
        ArgumentNullException.ThrowIfNull(milestone);
        SelectedMilestoneDetail = milestone.Detail;
    }

    private IReadOnlyList<StreakCalendarCell> BuildCalendar()
    {
        var summary = Summary;
        if (summary is null)
            return Array.Empty<StreakCalendarCell>();

        // Workday mode uses its own grid. This method builds only the daily calendar.
        if (_workday is { } workday)
            return BuildWorkdayCalendar(summary, workday);

        var month = new DateOnly(_localNow.Year, _localNow.Month, 1);
        var first = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        // The number of blank cells before day 1. For example, a month starting on Wednesday (3)
        // with Sunday (0) first gives (7+3−0)%7 = 3. With Monday first it gives 2.
        var offset = (7 + (int)month.DayOfWeek - (int)first) % 7;
        // ToDictionary throws on a repeated date, so RecordedDays must hold at most one entry per
        // local date.
        var recordedDays = summary.RecordedDays.ToDictionary(day => day.LocalDate);
        bool IsQualified(DateOnly day) =>
            recordedDays.TryGetValue(day, out var value)
            && value.Qualification == DailyStreakQualification.Qualified;
        // Protected dates join runs in the grid but are not counted as qualified.
        bool IsConnected(DateOnly day) => IsQualified(day) || summary.ProtectedDates.Contains(day);
        var cells = new List<StreakCalendarCell>();

        // Padding cells carry empty text and set the seventh argument, so the view can render them
        // as filler.
        for (var i = 0; i < offset; i++)
            cells.Add(new("", "", "", false, false, false, true, "", false, false, null, null));

        // The loop walks each day of the displayed month and stops when AddDays moves into the
        // next month.
        for (var day = month; day.Month == month.Month; day = day.AddDays(1))
        {
            var projection = DailyStreakProjection.DayOrNoRecordedUsage(summary, day);
            var qualified = day <= summary.Today
                && projection.Qualification == DailyStreakQualification.Qualified;
            var protectedDay = day < summary.Today
                && projection.Qualification == DailyStreakQualification.Protected;
            // Today is shown as Unknown while collection is off and today has not qualified, so a
            // gap caused by collection being off is not shown as a plain miss.
            var displayed = day == summary.Today && !_collectionAvailable && !qualified
                ? DailyStreakQualification.Unknown
                : projection.Qualification;
            // The column index (0–6) of this day in the grid, used to stop connectors at row
            // edges.
            var weekday = (offset + day.Day - 1) % 7;
            var connectedBefore = IsConnected(day) && day.Day > 1 && weekday > 0 && IsConnected(day.AddDays(-1));
            // Forward connectors are drawn only for days before today, and not on the last column
            // or the month's last day.
            var connectedAfter = IsConnected(day) && day < summary.Today && day.Day < DateTime.DaysInMonth(day.Year, day.Month) && weekday < 6 && IsConnected(day.AddDays(1));
            var runLength = 0;
            // Counts qualified days walking back through the connected chain, with protected days
            // bridging gaps without adding to the count. For example, qualified, protected,
            // qualified, qualified (ending today) gives 3.
            if (qualified)
                for (var cursor = day; IsConnected(cursor); cursor = cursor.AddDays(-1))
                {
                    if (IsQualified(cursor))
                        runLength++;
                    // This stops the walk at the earliest date, where AddDays(-1) would throw.
                    if (cursor == DateOnly.MinValue)
                        break;
                }

            // A milestone badge appears only on the day the run exactly equals a tier's length.
            var milestone = DailyStreakSummary.Tiers.FirstOrDefault(tier => tier.Days == runLength);
            var detail = milestone.Id is null ? null : TierNames[milestone.Id];
            // The guarded Unknown arms are tried in order, so collection off for today takes
            // precedence over the evidence-based reasons.
            var statusText = day > summary.Today
                ? "Upcoming"
                : displayed switch
                {
                    DailyStreakQualification.Qualified => "Qualified",
                    DailyStreakQualification.Protected => "Streak protected; your freeze covered this day",
                    DailyStreakQualification.BelowThreshold => $"{projection.RecordedWords:N0} of 50 words",
                    DailyStreakQualification.Unknown when day == summary.Today && !_collectionAvailable => "Data unavailable; current usage collection is off",
                    DailyStreakQualification.Unknown when projection.Evidence == DailyStreakEvidence.Unavailable => "Data unavailable; original calendar day uncertain",
                    DailyStreakQualification.Unknown => "Data unavailable; word total incomplete",
                    _ when day == summary.Today => "In progress; no qualifying usage recorded yet",
                    _ => "No qualifying usage recorded"
                };
            // The per-day word and time suffix is added only for past or current days with at
            // least one contributing session.
            var evidence = projection.ContributingSessions == 0 || day > summary.Today
                ? string.Empty
                : $", {projection.RecordedWords:N0} known words recorded"
                    + (projection.EstimatedReclaimedSeconds is { } eligibleSeconds
                        ? $", {eligibleSeconds / 60.0:N1} min estimated time reclaimed"
                        : ", time estimate unavailable");
            var decoration = day > summary.Today ? string.Empty : displayed switch
            {
                DailyStreakQualification.Qualified => "✓",
                DailyStreakQualification.Protected => "❄",
                DailyStreakQualification.BelowThreshold => "•",
                DailyStreakQualification.Unknown => "?",
                _ => "–"
            };
            // On protected days the freeze token replaces any milestone badge and name.
            cells.Add(new(
                day.Day.ToString(CultureInfo.CurrentCulture),
                statusText,
                $"{day.ToString("D", CultureInfo.CurrentCulture)}, {statusText}{evidence}" + (detail is null ? string.Empty : $", {detail} milestone reached"),
                qualified,
                protectedDay,
                day == summary.Today,
                false,
                decoration,
                connectedBefore,
                connectedAfter,
                protectedDay ? "freeze-token" : milestone.Id,
                protectedDay ? "Freeze token" : detail));
        }

        return cells;
    }

    private IReadOnlyList<StreakCalendarCell> BuildWorkdayCalendar(DailyStreakSummary activity, WorkdayStreakResult workday)
    {
        var month = new DateOnly(_localNow.Year, _localNow.Month, 1);
        var first = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        var offset = (7 + (int)month.DayOfWeek - (int)first) % 7;
        // Requires unique dates in workday.Days, since ToDictionary throws on a duplicate.
        var states = workday.Days.ToDictionary(day => day.LocalDate);
        // Only Active, Protected or Rest days inside a run with a positive length link to their
        // neighbours.
        bool Connected(DateOnly date) => states.TryGetValue(date, out var state)
            && state.ActiveRunLength > 0
            && state.Status is WorkdayStreakDayStatus.Active or WorkdayStreakDayStatus.Protected or WorkdayStreakDayStatus.Rest;
        var cells = new List<StreakCalendarCell>();
        for (var f = 0; f < offset; f++)
            cells.Add(new("", "", "", false, false, false, true, "", false, false, null, null));

        for (var day = month; day.Month == month.Month; day = day.AddDays(1))
        {
            // Leaves state null for untracked dates, and later expressions rely on that null.
            states.TryGetValue(day, out var state);
            var projected = DailyStreakProjection.DayOrNoRecordedUsage(activity, day);
            var words = projected.RecordedWords;
            // Past untracked weekdays that qualified in the retained data still show a check mark.
            // This matches the retained portion counted in QualifiedDaysThisMonthText.
            bool retainedQualified = state is null && day < activity.Today
                && day.DayOfWeek is >= DayOfWeek.Monday and <= DayOfWeek.Friday
                && projected.Qualification == DailyStreakQualification.Qualified;
            string status;
            // A tracked future date skips "Upcoming" and shows its own state. Only untracked
            // future dates read as upcoming.
            if (day > activity.Today && state is null)
                status = "Upcoming";
            else if (state?.Status is { } dayStatus)
                status = dayStatus switch
                {
                    WorkdayStreakDayStatus.Active => $"Active workday; {words:N0} completed words",
                    WorkdayStreakDayStatus.Protected => "Protected workday; one freeze used",
                    WorkdayStreakDayStatus.Missed => $"Missed workday; {words:N0} of 50 completed words",
                    WorkdayStreakDayStatus.Rest => "Rest day; streak unchanged",
                    WorkdayStreakDayStatus.Unavailable => "Usage unavailable; no freeze spent",
                    WorkdayStreakDayStatus.Pending => words > 0 ? $"Pending workday; {words:N0} of 50 completed words" : "Pending workday; no qualifying usage recorded",
                    _ => "Before workday streak tracking began"
                };
            else
                status = retainedQualified ? $"Verified activity before workday tracking; {words:N0} completed words" : "Before workday streak tracking began";
            var decoration = state?.Status switch
            {
                WorkdayStreakDayStatus.Active => "✓",
                WorkdayStreakDayStatus.Protected => "❄",
                WorkdayStreakDayStatus.Rest => "·",
                WorkdayStreakDayStatus.Unavailable => "?",
                WorkdayStreakDayStatus.Pending => "…",
                WorkdayStreakDayStatus.Missed => "–",
                _ => retainedQualified ? "✓" : string.Empty
            };
            // A tier badge appears only on an Active day whose run length exactly equals that
            // tier's days.
            var milestone = state?.Status == WorkdayStreakDayStatus.Active
                ? DailyStreakSummary.Tiers.FirstOrDefault(item => item.Days == state.ActiveRunLength)
                : default;
            var weekday = (offset + day.Day - 1) % 7;
            // Connectors follow the same row and month limits as the daily grid, but forward links
            // are not limited to days before today.
            var before = day.Day > 1 && weekday > 0 && Connected(day) && Connected(day.AddDays(-1));
            var after = day.Day < DateTime.DaysInMonth(day.Year, day.Month) && weekday < 6 && Connected(day) && Connected(day.AddDays(1));
            // The "qualified" flag covers Active days and the retained pre-tracking days, so both
            // render as completed.
            cells.Add(new(day.Day.ToString(CultureInfo.CurrentCulture), status, $"{day.ToString("D", CultureInfo.CurrentCulture)}, {status}",
                state?.Status == WorkdayStreakDayStatus.Active || retainedQualified, state?.Status == WorkdayStreakDayStatus.Protected, day == activity.Today, false,
                decoration, before, after, state?.Status == WorkdayStreakDayStatus.Protected ? "freeze-token" : milestone.Id,
                state?.Status == WorkdayStreakDayStatus.Protected ? "Freeze token" : milestone.Id is null ? null : TierNames[milestone.Id]));
        }
        return cells;
    }

    /// <summary>
    /// Raises change notifications for every computed property shown on the sheet. A new derived
    /// property must be added here, or its bindings keep stale values after Update.
    /// </summary>
    private void NotifyPresentation()
    {
        OnPropertyChanged(nameof(IsReady)); OnPropertyChanged(nameof(Headline));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(CurrentTierId)); OnPropertyChanged(nameof(CurrentFlameAccessibleName)); OnPropertyChanged(nameof(IsStreakProtected)); OnPropertyChanged(nameof(HasCurrentTier));
        OnPropertyChanged(nameof(FreezeBalanceText)); OnPropertyChanged(nameof(FreezeRuleText)); OnPropertyChanged(nameof(HasShareableAchievement)); OnPropertyChanged(nameof(NextMilestoneText));
        OnPropertyChanged(nameof(MonthLabel)); OnPropertyChanged(nameof(QualifiedDaysThisMonthText));
        OnPropertyChanged(nameof(WeeklyStreakText)); OnPropertyChanged(nameof(RetainedRecordText));
        OnPropertyChanged(nameof(ReclaimedText));
        OnPropertyChanged(nameof(ReclaimedSupportText));
        OnPropertyChanged(nameof(HasPotentialSavings));
        OnPropertyChanged(nameof(PotentialSavingsText));
        OnPropertyChanged(nameof(PotentialSavingsMethodText));
        OnPropertyChanged(nameof(CoverageText));
        OnPropertyChanged(nameof(WeekdayLabels));
        OnPropertyChanged(nameof(CalendarDays)); OnPropertyChanged(nameof(Milestones));
    }
}
