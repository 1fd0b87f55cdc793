/*
 * Nested private records for the repository: a deconstructor that splits covered sums into six
 * imported and native values for words, duration and time saved, a workday baseline with its seed
 * and policy, and a single streak event.
 */
#nullable enable

using System;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.Services;

public sealed partial class UsageSessionRepository : IUsageSessionRepository, IDisposable
{
    private sealed partial record CoveredSums
    {
        /// <summary>
        /// All six out parameters are double, so callers that deconstruct by position depend on
        /// this exact order; swapping two would still compile but would silently exchange the
        /// values at every call site.
        /// </summary>
        public void Deconstruct(out double ImportedWords, out double NativeWords, out double ImportedDuration, out double NativeDuration, out double ImportedTimeSaved, out double NativeTimeSaved)
        {
            ImportedWords = this.ImportedWords;
            NativeWords = this.NativeWords;
            ImportedDuration = this.ImportedDuration;
            NativeDuration = this.NativeDuration;
            ImportedTimeSaved = this.ImportedTimeSaved;
            NativeTimeSaved = this.NativeTimeSaved;
        }
    }

    private sealed record StoredWorkdayState(
        DateOnly BaselineDate,
        WorkdayStreakSeed BaselineSeed,
        WorkdayStreakPolicy Policy
    )
    {
        /// <summary>
        /// Each property takes its value from the constructor parameter of the same name, so
        /// positional construction, object initializers and with expressions all set the same
        /// property.
        /// </summary>
        public DateOnly BaselineDate { get; init; } = BaselineDate;
        public WorkdayStreakSeed BaselineSeed { get; init; } = BaselineSeed;
        public WorkdayStreakPolicy Policy { get; init; } = Policy;
    }

    private sealed record StoredEvent(
        string Id,
        DateOnly Date,
        WorkdayStreakEventType Type,
        int Delta,
        int Version,
        bool Current,
        int Transitions
    )
    {
        public string Id { get; init; } = Id;
        public DateOnly Date { get; init; } = Date;
        public WorkdayStreakEventType Type { get; init; } = Type;
        public int Delta { get; init; } = Delta;
        public int Version { get; init; } = Version;
        public bool Current { get; init; } = Current;
        public int Transitions { get; init; } = Transitions;
    }
}
