/*
 * Keeps open usage sessions in memory and persists them through a repository by routing every
 * repository call through a single-reader unbounded channel. A background loop, started in the
 * constructor, runs those calls one at a time in the order they were queued. The synchronous
 * begin, stop and complete methods update the in-memory dictionary and queue fire-and-forget
 * writes. The asynchronous methods hand back a task that settles when their queued work runs.
 * Failures are logged rather than thrown into the dictation path, and disposal closes the queue
 * and waits for pending work to finish.
 */
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Usage;
using System.Collections.Concurrent;
using System.Threading.Channels;
namespace Lorsabex.App.Windows.Services
{
    public sealed class UsageSessionRecorder : IUsageSessionRecorder, IAsyncDisposable
    {
        /// <summary>
        /// Holds sessions by SessionId with ordinal comparison: an entry is added at begin,
        /// replaced at stop, and removed at completion or by reset. Stop and completion calls act
        /// only on ids present here.
        /// </summary>
        private readonly ConcurrentDictionary<string, UsageSessionRecord> _sessions =
            new(StringComparer.Ordinal);
        /// <summary>
        /// SingleReader matches ProcessAsync being the only consumer, while SingleWriter is false
        /// because the public methods may be called from any thread. Being unbounded, TryWrite
        /// fails only once the writer has been completed.
        /// </summary>
        private readonly Channel<Func<Task>> _operations =
            Channel.CreateUnbounded<Func<Task>>(
                new UnboundedChannelOptions
                {
                    SingleReader = true,
                    SingleWriter = false
                });
        private readonly IUsageSessionRepository _repository;
        private readonly Task _worker;
        public event EventHandler? UsageChanged;
        public UsageSessionRecorder(IUsageSessionRepository repository)
        {
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
            // The loop is started but not awaited; it suspends at the first read on the empty
            // channel, so construction returns promptly and DisposeAsync awaits this task.
            _worker = ProcessAsync();
        }
        public void BeginSession(UsageSessionStart start)
        {
            ArgumentNullException.ThrowIfNull(start);

            // Private-mode sessions get no entry and no insert, so later stop and completion calls
            // for the same id find nothing and return early.
            if (start.PrivateMode)
            {
                return;
            }
            // A new record starts Open with every stop, outcome and metric field null, stamped
            // with the current UTC time and marked Exact precision.
            UsageSessionRecord record = new(
                start.SessionId,
                start.StartedAtUtc,
                start.TimeZoneIdAtStart,
                UsageLifecycleState.Open,
                null,
                DateTimeOffset.UtcNow,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                start.EngineId,
                start.ModelId,
                start.BackendId,
                start.EffectiveLanguageCode,
                start.AppVersion,
                UsageRecordPrecision.Exact);
            // A duplicate SessionId makes TryAdd fail, so a second begin neither replaces the
            // existing record nor queues another insert.
            if (_sessions.TryAdd(start.SessionId, record))
            {
                Enqueue(() => _repository.InsertAsync(record));
            }
        }
        public void RecordStop(UsageSessionStop stop)
        {
            ArgumentNullException.ThrowIfNull(stop);

            // Unknown ids, which include never-begun, private and already-completed sessions, are
            // ignored.
            if (!_sessions.TryGetValue(stop.SessionId, out UsageSessionRecord? record))
            {
                return;
            }
            // The stop fields are kept in memory so that the terminal record built by
            // CompleteSession carries them alongside the completion metrics.
            _sessions[stop.SessionId] = record with
            {
                RecordingStoppedAtUtc = stop.StoppedAtUtc,
                CapturedAudioDurationSeconds = stop.CapturedAudioDurationSeconds,
                ActiveSpeechDurationSeconds = stop.ActiveSpeechDurationSeconds
            };
            // Because the queue is first-in first-out, this write runs after the InsertAsync
            // queued by BeginSession for the same session.
            Enqueue(() => _repository.RecordStopAsync(
                stop.SessionId,
                stop.StoppedAtUtc,
                stop.CapturedAudioDurationSeconds,
                stop.ActiveSpeechDurationSeconds));
        }
        public void CompleteSession(UsageSessionCompletion completion)
        {
            ArgumentNullException.ThrowIfNull(completion);

            // TryRemove lets only one completion per session proceed; a repeated completion finds
            // no entry and returns.
            if (!_sessions.TryRemove(
                completion.SessionId,
                out UsageSessionRecord? record))
            {
                return;
            }
            // The terminal record merges the begin and stop fields held in memory with the
            // completion metrics and sets the lifecycle to Terminal.
            UsageSessionRecord terminal = record with
            {
                LifecycleState = UsageLifecycleState.Terminal,
                Outcome = completion.Outcome,
                FailureCategory = completion.FailureCategory,
                CompletedAtUtc = completion.CompletedAtUtc,
                InsertSucceeded = completion.InsertSucceeded,
                ProcessedAudioDurationSeconds =
                    completion.ProcessedAudioDurationSeconds,
                WordCount = completion.WordCount,
                CharacterCount = completion.CharacterCount,
                TypingBaselineCharactersPerMinute =
                    completion.TypingBaselineCharactersPerMinute,
                TimeSavedSeconds = completion.TimeSavedSeconds,
                StopToFinalTextMs = completion.StopToFinalTextMs,
                StopToInsertMs = completion.StopToInsertMs,
                AsrProcessingDurationMs = completion.AsrProcessingDurationMs,
                ProcessedAudioRealTimeFactor =
                    completion.ProcessedAudioRealTimeFactor,
                TargetApplicationId = completion.TargetApplicationId
            };
            Enqueue(async () =>
            {
                await _repository.CompleteAsync(terminal)
                    .ConfigureAwait(false);
                // Raised on the worker loop only after CompleteAsync succeeds; if that call
                // throws, ProcessAsync logs the exception and no event fires.
                UsageChanged?.Invoke(this, EventArgs.Empty);
            });
        }
        public Task RecoverInterruptedSessionsAsync(
            CancellationToken cancellationToken = default)
        {
            // RunContinuationsAsynchronously stops an awaiting caller's continuation from running
            // inline on the worker loop, which would hold up later queued operations.
            TaskCompletionSource completion = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Enqueue(async () =>
            {
                try
                {
                    int recovered = await _repository
                        .RecoverInterruptedAsync(
                            DateTimeOffset.UtcNow,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // A log entry is written only when at least one session was recovered.
                    if (recovered > 0)
                    {
                        DebugLog.LogDiagnostic(
                            "usage_sessions_recovered",
                            $"[UsageSessionRecorder] Recovered {recovered} "
                                + "interrupted usage session(s).",
                            LogSeverity.Info,
                            LogCategory.System,
                            "UsageSessionRecorder");
                    }
                    completion.TrySetResult();
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    // The task is reported as canceled only when the caller's own token requested
                    // it. Any other OperationCanceledException falls through to the general catch
                    // below.
                    completion.TrySetCanceled(cancellationToken);
                }
                catch (Exception exception)
                {
                    LogFailure("recover", exception);
                    // After logging, the failure still completes the task successfully, so callers
                    // awaiting recovery are not faulted.
                    completion.TrySetResult();
                }
            });
            return completion.Task;
        }
        public Task MigrateLegacyHistoryAsync(
            LegacyUsageMigrationRequest request,
            CancellationToken cancellationToken = default)
        {
            TaskCompletionSource completion = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Enqueue(async () =>
            {
                try
                {
                    LegacyUsageMigrationResult result = await _repository
                        .MigrateLegacyHistoryAsync(request, cancellationToken)
                        .ConfigureAwait(false);
                    // The event fires even when the result says the migration had already
                    // completed.
                    UsageChanged?.Invoke(this, EventArgs.Empty);
                    DebugLog.LogDiagnostic(
                        result.AlreadyCompleted
                            ? "usage_legacy_migration_already_completed"
                            : "usage_legacy_migration_completed",
                        $"[UsageSessionRecorder] Legacy usage migration "
                            + $"completed: imported={result.ImportedCount}; "
                            + $"skipped={result.SkippedCount}.",
                        LogSeverity.Info,
                        LogCategory.System,
                        "UsageSessionRecorder");
                    completion.TrySetResult();
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    completion.TrySetCanceled(cancellationToken);
                }
                catch (Exception exception)
                {
                    LogFailure("migrate legacy history into", exception);
                    // As with recovery, a failed migration is logged and the returned task still
                    // succeeds.
                    completion.TrySetResult();
                }
            });
            return completion.Task;
        }
        public Task<int> ApplyRetentionAsync(
            DateTimeOffset cutoffUtc,
            CancellationToken cancellationToken = default) =>
            EnqueueWithResultAsync(
                async () =>
                {
                    int deleted = await _repository
                        .DeleteBeforeAsync(cutoffUtc, cancellationToken)
                        .ConfigureAwait(false);
                    // The event fires only when rows were removed; for example, deleted = 0
                    // returns 0 with no event.
                    if (deleted > 0)
                    {
                        UsageChanged?.Invoke(this, EventArgs.Empty);
                    }
                    return deleted;
                },
                "apply retention to",
                cancellationToken);
        public Task ObserveStreakCollectionAvailabilityAsync(
            DateOnly today,
            bool available,
            CancellationToken cancellationToken = default) =>
            EnqueueWithResultAsync(
                async () =>
                {
                    await _repository
                        .ObserveStreakCollectionAvailabilityAsync(
                            today,
                            available,
                            cancellationToken)
                        .ConfigureAwait(false);
                    UsageChanged?.Invoke(this, EventArgs.Empty);
                    // EnqueueWithResultAsync needs a result value, so 0 is returned and ignored by
                    // the non-generic Task the caller sees.
                    return 0;
                },
                "record streak collection availability",
                cancellationToken);
        public Task ResetAllAsync(
            CancellationToken cancellationToken = default)
        {
            // The in-memory sessions are cleared at once on the caller's thread, before the queued
            // repository reset runs. Stop and completion calls for sessions that were open before
            // the reset are then ignored.
            _sessions.Clear();
            return EnqueueWithResultAsync(
                async () =>
                {
                    await _repository.ResetAllAsync(
                            DateTimeOffset.UtcNow,
                            cancellationToken)
                        .ConfigureAwait(false);
                    UsageChanged?.Invoke(this, EventArgs.Empty);
                    return 0;
                },
                "reset",
                cancellationToken);
        }
        /// <summary>
        /// Unlike recovery and migration, a failure here is logged and then also faults the
        /// returned task.
        /// </summary>
        private Task<T> EnqueueWithResultAsync<T>(
            Func<Task<T>> operation,
            string operationName,
            CancellationToken cancellationToken)
        {
            TaskCompletionSource<T> completion = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Enqueue(async () =>
            {
                try
                {
                    completion.TrySetResult(await operation()
                        .ConfigureAwait(false));
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    completion.TrySetCanceled(cancellationToken);
                }
                catch (Exception exception)
                {
                    LogFailure(operationName, exception);
                    completion.TrySetException(exception);
                }
            });
            return completion.Task;
        }
        /// <summary>
        /// A marker that completes only when the loop reaches it. Since operations run strictly in
        /// order, awaiting it means everything queued earlier has finished.
        /// </summary>
        internal Task DrainAsync()
        {
            TaskCompletionSource completion = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Enqueue(() =>
            {
                completion.SetResult();
                return Task.CompletedTask;
            });
            return completion.Task;
        }
        private void Enqueue(Func<Task> operation)
        {
            // With an unbounded channel, this fails only after DisposeAsync has completed the
            // writer; the operation is then dropped with a warning.
            if (!_operations.Writer.TryWrite(operation))
            {
                DebugLog.LogDiagnostic(
                    "usage_recorder_queue_closed",
                    "[UsageSessionRecorder] Usage operation was skipped because "
                        + "the recorder is stopping.",
                    LogSeverity.Warning,
                    LogCategory.System,
                    "UsageSessionRecorder");
            }
        }
        private async Task ProcessAsync()
        {
            // ReadAllAsync ends once the writer is completed and the remaining items have been
            // read, which lets _worker finish.
            await foreach (Func<Task> operation in _operations.Reader
                .ReadAllAsync().ConfigureAwait(false))
            {
                try
                {
                    // Each operation is awaited before the next one is read, so repository calls
                    // never overlap.
                    await operation().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // Catching here keeps one failed operation from ending the loop and stopping
                    // all later persistence.
                    LogFailure("persist", exception);
                }
            }
        }
        /// <summary>
        /// The message carries only the exception's type name, not its message text.
        /// </summary>
        private static void LogFailure(string operation, Exception exception)
        {
            DebugLog.LogDiagnostic(
                "usage_recorder_failure",
                $"[UsageSessionRecorder] Failed to {operation} a "
                    + $"content-free usage record ({exception.GetType().Name}). "
                    + "Dictation was not affected.",
                LogSeverity.Error,
                LogCategory.System,
                "UsageSessionRecorder",
                "failure");
        }
        public async ValueTask DisposeAsync()
        {
            // TryComplete tolerates a repeated dispose, and the await lets operations already
            // queued run to completion.
            _operations.Writer.TryComplete();
            await _worker.ConfigureAwait(false);
        }
    }
}
