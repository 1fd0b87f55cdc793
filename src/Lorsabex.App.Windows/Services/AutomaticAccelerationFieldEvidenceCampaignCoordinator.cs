/*
 * Runs one automatic acceleration field-evidence campaign as a persisted state machine: a record
 * goes from eligibility through bundle generation and upload to completion, permanent failure or a
 * private-mode block. Start loads or creates the record and resumes work. SignalAccelerationReady
 * supplies the generator and NotifyPrivacySettingsChanged re-checks consent, and both hand off to
 * one background runner. The runner holds a one-slot semaphore while it applies consent, generates
 * and uploads. Every later state change goes through Update, which checks IsTransitionAllowed and
 * saves at once. A retryable upload failure sets a next-attempt time that becomes a delayed
 * restart, until Dispose cancels the shared lifetime token.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.App.Windows.Services;

public sealed class AutomaticAccelerationFieldEvidenceCampaignCoordinator : IDisposable
{
    private readonly AutomaticAccelerationFieldEvidenceCampaignStore _store;
    private readonly AccelerationFieldEvidenceUploader _uploader;
    private readonly Func<bool> _privateMode;
    /// <summary>
    /// Telemetry sink called as (stage, outcome, category, flag, HTTP status class); the last
    /// argument is null except on upload results.
    /// </summary>
    private readonly Action<string, string, string, bool, string?> _track;
    private readonly Action<string> _persistLegacyCompletion;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly Random _random;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Serialises the runner and privacy notifications so only one of them reads and rewrites
    /// _record at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only by SignalAccelerationReady; while it is null the runner stops at
    /// AwaitingAccelerationReady without generating.
    /// </summary>
    private Func<string, string, CancellationToken, Task<string?>>? _generate;
    private AutomaticAccelerationFieldEvidenceCampaignRecord? _record;
    /// <summary>
    /// 0 or 1, flipped with Interlocked so at most one RunAsync is in flight; a StartRunner call
    /// made while it is 1 is dropped.
    /// </summary>
    private int _runnerActive;

    public AutomaticAccelerationFieldEvidenceCampaignCoordinator(
        AutomaticAccelerationFieldEvidenceCampaignStore store,
        AccelerationFieldEvidenceUploader uploader,
        Func<bool> privateMode,
        Action<string, string, string, bool, string?> track,
        Action<string> persistLegacyCompletion,
        Func<DateTimeOffset>? utcNow = null,
        Random? random = null)
    {
        _store = store;
        _uploader = uploader;
        _privateMode = privateMode;
        _track = track;
        _persistLegacyCompletion = persistLegacyCompletion;
        // Injected clock and random source let retry timing and timestamps be driven
        // deterministically.
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _random = random ?? Random.Shared;
    }

    public AutomaticAccelerationFieldEvidenceCampaignRecord? Current => _record;

    public void Start(string campaignId, string appVersion, bool legacyCampaignAlreadyCompleted = false)
    {
        // Retention runs before Load, so a record the store expires is treated as absent.
        _store.EnforceRetention(_utcNow());
        _record = _store.Load();
        // With no stored record, a campaign already finished under the legacy mechanism is not
        // started again, and _record stays null.
        if (_record is null && legacyCampaignAlreadyCompleted)
            return;
        string? pendingBundle;
        // A stored record for a different campaign id is replaced, so each new campaign gets a
        // fresh attempt id, a submission id with a UTC timestamp and a GUID, and zero attempts.
        if (_record is null || !string.Equals(_record.CampaignId, campaignId, StringComparison.Ordinal))
        {
            var now = _utcNow();
            _record = new AutomaticAccelerationFieldEvidenceCampaignRecord
            {
                CampaignId = campaignId, AppVersion = appVersion,
                State = ResolvePrivacyState(), AttemptId = Guid.NewGuid().ToString("D"),
                SubmissionId = $"ea-accel-{now:yyyyMMddHHmmss}-{Guid.NewGuid():N}",
                LastStage = "eligibility", CreatedAtUtc = now, UpdatedAtUtc = now
            };
            // Saved straight to the store rather than through Update, because a brand-new record
            // has no previous state to check.
            _store.Save(_record);
        }
        // Consent is applied before the bundle check, so in private mode the record is already
        // BlockedPrivateMode and the check below does not fire.
        ApplyConsent();
        // A pending upload whose bundle file vanished between runs cannot be retried, so it fails
        // permanently and its bundle fields are cleared.
        if (_record is { State: AutomaticAccelerationFieldEvidenceCampaignState.PendingUpload } uploading
            && (pendingBundle = uploading.BundlePath) is not null && !File.Exists(pendingBundle))
        {
            Update(_record with
            {
                State = AutomaticAccelerationFieldEvidenceCampaignState.PermanentFailure,
                LastStage = "local_validation",
                LastFailureCategory = "local-validation-rejected",
                BundlePath = null,
                BundleSha256 = null,
                BundleSizeBytes = null
            });
        }
        // Only resumable states start the runner; terminal or blocked records, and a null record,
        // leave it idle.
        if (_record?.State is AutomaticAccelerationFieldEvidenceCampaignState.AwaitingAccelerationReady
            or AutomaticAccelerationFieldEvidenceCampaignState.PendingUpload
            or AutomaticAccelerationFieldEvidenceCampaignState.UploadSessionCreated
            or AutomaticAccelerationFieldEvidenceCampaignState.UploadedAwaitingReceipt)
        {
            StartRunner();
        }
    }

    /// <summary>
    /// Callers may signal more than once; the latest generator replaces the previous one.
    /// </summary>
    public void SignalAccelerationReady(Func<string, string, CancellationToken, Task<string?>> generate)
    {
        _generate = generate;
        StartRunner();
    }

    public void NotifyPrivacySettingsChanged()
    {
        // Runs off the caller's thread because waiting for _gate can last as long as an upload in
        // progress.
        _ = Task.Run(async () =>
        {
            try
            {
                await _gate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
                try { ApplyConsent(); }
                finally { _gate.Release(); }
                // The runner is restarted only when a generator is already known; otherwise
                // SignalAccelerationReady will start it later.
                if (_record?.State == AutomaticAccelerationFieldEvidenceCampaignState.AwaitingAccelerationReady
                    && _generate is not null)
                    StartRunner();
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        });
    }

    /// <summary>
    /// Maps the number of the attempt about to run to a wait: 1 or less gives none, 2 gives 1
    /// minute, 3 gives 5 minutes, 4 gives 30 minutes, 5 gives 2 hours, and anything higher gives 24
    /// hours.
    /// </summary>
    public static TimeSpan GetRetryDelay(int attemptCount, double jitterFraction)
    {
        var delay = attemptCount switch { <= 1 => TimeSpan.Zero, 2 => TimeSpan.FromMinutes(1),
            3 => TimeSpan.FromMinutes(5), 4 => TimeSpan.FromMinutes(30), 5 => TimeSpan.FromHours(2),
            _ => TimeSpan.FromHours(24) };
        // Jitter scales the wait by 0.9 to 1.1, with out-of-range input clamped; for attempt 3, a
        // jitter of 0 gives 4.5 minutes, 0.5 gives 5 and 1 gives 5.5.
        return delay == TimeSpan.Zero ? delay :
            TimeSpan.FromMilliseconds(delay.TotalMilliseconds * (0.9 + Math.Clamp(jitterFraction, 0, 1) * 0.2));
    }

    private void StartRunner()
    {
        // Only the caller that changes the flag from 0 to 1 queues a run.
        if (Interlocked.CompareExchange(ref _runnerActive, 1, 0) != 0) return;
        _ = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        try
        {
            await _gate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
            try
            {
                ApplyConsent();
                // Consent is re-applied under the gate, so a private-mode change since the last
                // run takes effect before any work.
                if (_record is null || IsTerminalOrBlocked(_record.State)) return;
                if (_record.State == AutomaticAccelerationFieldEvidenceCampaignState.AwaitingAccelerationReady)
                {
                    if (_generate is null) return;
                    await GenerateAsync(_generate, _lifetime.Token).ConfigureAwait(false);
                    // Consent is checked again after generation, which can take long enough for
                    // private mode to be switched on; if it is, the new bundle is deleted before
                    // upload.
                    ApplyConsent();
                }
                await UploadPendingAsync(_lifetime.Token).ConfigureAwait(false);
            }
            finally { _gate.Release(); }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        finally
        {
            // The flag is cleared before scheduling, so the delayed StartRunner can claim it.
            Interlocked.Exchange(ref _runnerActive, 0);
            // A future NextAttemptAtUtc, whether set by a retryable failure or left unreached when
            // UploadPendingAsync returned early, becomes a timer-driven restart.
            if (_record?.NextAttemptAtUtc is { } next && !IsTerminalOrBlocked(_record.State))
                Schedule(next);
        }
    }

    private async Task GenerateAsync(
        Func<string, string, CancellationToken, Task<string?>> generate, CancellationToken ct)
    {
        // Generating is recorded and saved before the generator runs, so this stage is on disk if
        // it throws.
        Update(_record! with { State = AutomaticAccelerationFieldEvidenceCampaignState.Generating, LastStage = "generation" });
        _track("generation", "started", "none", false, null);
        try
        {
            Directory.CreateDirectory(_store.StagingDirectory);
            // The generator gets the submission id and the staging folder and returns the staged
            // path, which the store then commits under the submission id.
            var staged = await generate(_record.SubmissionId, _store.StagingDirectory, ct).ConfigureAwait(false);
            var committed = _store.CommitPendingBundle(staged, _record.SubmissionId);
            var sha = AutomaticAccelerationFieldEvidenceCampaignStore.ComputeSha256(committed);
            Update(_record with
            {
                State = AutomaticAccelerationFieldEvidenceCampaignState.PendingUpload,
                BundlePath = committed,
                BundleSha256 = sha,
                BundleSizeBytes = new FileInfo(committed).Length,
                LastStage = "local_validation",
                LastFailureCategory = null
            });
            _track("generation", "succeeded", "none", true, null);
        }
        catch (OperationCanceledException)
        {
            // Any cancellation, from disposal or from inside the generator, returns to
            // AwaitingAccelerationReady, so a later run can generate again.
            Update(_record with
            {
                State = AutomaticAccelerationFieldEvidenceCampaignState.AwaitingAccelerationReady,
                LastStage = "generation",
                LastFailureCategory = "cancelled"
            });
        }
        catch (Exception)
        {
            // Any other generator, commit or hashing error ends the campaign; no retry is
            // scheduled for generation.
            Update(_record with
            {
                State = AutomaticAccelerationFieldEvidenceCampaignState.PermanentFailure,
                LastStage = "generation",
                LastFailureCategory = "generation-error"
            });
            _track("generation", "failed", "generation-error", false, null);
        }
    }

    private async Task UploadPendingAsync(CancellationToken ct)
    {
        if (_record?.State != AutomaticAccelerationFieldEvidenceCampaignState.PendingUpload
            || string.IsNullOrWhiteSpace(_record.BundlePath) || !File.Exists(_record.BundlePath))
        {
            return;
        }
        // If the retry time has not come, nothing happens here; RunAsync's finally schedules the
        // wait.
        if (_record.NextAttemptAtUtc is { } next && next > _utcNow()) return;
        var attemptNumber = _record.AttemptCount + 1;
        // The attempt count is raised and saved before the network call, so an attempt counts even
        // if the upload never returns.
        Update(_record with { AttemptCount = attemptNumber, LastStage = "session_request", NextAttemptAtUtc = null });
        _track("session_request", "started", "none", true, null);
        var result = await _uploader.UploadAsync(_record.BundlePath, _record.AttemptId, _record.BundleSha256, ct).ConfigureAwait(false);
        if (!result.Uploaded || result.Receipt is null)
        {
            if (!result.Retryable)
            {
                Update(_record with
                {
                    State = AutomaticAccelerationFieldEvidenceCampaignState.PermanentFailure,
                    LastStage = result.FailureStage ?? "session_request",
                    LastFailureCategory = result.FailureCategory,
                    LastHttpStatusClass = result.HttpStatusClass
                });
                _track(result.FailureStage ?? "session_request", "failed", result.FailureCategory ?? "upload-error", true, result.HttpStatusClass);
                return;
            }
            // The delay is chosen for the next attempt: after the first attempt fails,
            // attemptNumber + 1 is 2, which gives about one minute.
            var retryAt = _utcNow() + GetRetryDelay(attemptNumber + 1, _random.NextDouble());
            // PendingUpload to PendingUpload is allowed because the two states match.
            Update(_record with { State = AutomaticAccelerationFieldEvidenceCampaignState.PendingUpload, NextAttemptAtUtc = retryAt, LastFailureCategory = result.FailureCategory, LastHttpStatusClass = result.HttpStatusClass });
            _track(result.FailureStage ?? "session_request", "deferred", result.FailureCategory ?? "network", true, result.HttpStatusClass);
            return;
        }
        // Success passes through UploadedAwaitingReceipt, because the transition table has no
        // direct PendingUpload to Completed step.
        Update(_record with { State = AutomaticAccelerationFieldEvidenceCampaignState.UploadedAwaitingReceipt, LastStage = "receipt" });
        Update(_record with { State = AutomaticAccelerationFieldEvidenceCampaignState.Completed, Receipt = result.Receipt, CompletedAtUtc = _utcNow(), LastStage = "completion", NextAttemptAtUtc = null });
        // After completion is saved, the campaign id is also written to the legacy marker that
        // Start consults.
        _persistLegacyCompletion(_record.CampaignId);
        _store.DeleteBundle(_record);
        _track("completion", "succeeded", "none", false, "2xx");
    }

    private void ApplyConsent()
    {
        // Completed is never changed here, whatever the privacy setting.
        if (_record is null || _record.State == AutomaticAccelerationFieldEvidenceCampaignState.Completed)
            return;
        var desired = ResolvePrivacyState();
        // Entering private mode deletes any bundle and clears the retry time, so leaving private
        // mode restarts from generation.
        if (desired == AutomaticAccelerationFieldEvidenceCampaignState.BlockedPrivateMode)
        {
            _store.DeleteBundle(_record);
            Update(_record with
            {
                State = desired,
                BundlePath = null,
                BundleSha256 = null,
                BundleSizeBytes = null,
                NextAttemptAtUtc = null,
                LastStage = "eligibility",
                LastFailureCategory = "private-mode"
            });
            return;
        }
        // Leaving private mode moves only not-yet-evaluated or blocked records forward; records in
        // other states keep their state.
        if (_record.State is AutomaticAccelerationFieldEvidenceCampaignState.NotEvaluated
            or AutomaticAccelerationFieldEvidenceCampaignState.BlockedPrivateMode)
        {
            Update(_record with
            {
                State = AutomaticAccelerationFieldEvidenceCampaignState.AwaitingAccelerationReady,
                LastStage = "awaiting_ready",
                LastFailureCategory = null
            });
        }
    }

    private AutomaticAccelerationFieldEvidenceCampaignState ResolvePrivacyState() =>
        _privateMode()
            ? AutomaticAccelerationFieldEvidenceCampaignState.BlockedPrivateMode
            : AutomaticAccelerationFieldEvidenceCampaignState.AwaitingAccelerationReady;

    private void Update(AutomaticAccelerationFieldEvidenceCampaignRecord record)
    {
        // The first record (when _record is null) skips the check; any disallowed step throws and
        // leaves the stored record unchanged.
        if (_record is not null && !IsTransitionAllowed(_record.State, record.State))
            throw new InvalidOperationException($"Illegal automatic field-evidence transition: {_record.State} -> {record.State}.");
        _record = record with { UpdatedAtUtc = _utcNow() };
        _store.Save(_record);
    }

    public static bool IsTransitionAllowed(
        AutomaticAccelerationFieldEvidenceCampaignState from,
        AutomaticAccelerationFieldEvidenceCampaignState to)
    {
        // A same-state update is always allowed, which lets fields change without a state change.
        if (from == to) return true;
        // Any state except Completed may be blocked, including PermanentFailure; the
        // BlockedPrivateMode to AwaitingAccelerationReady step that follows re-opens the campaign.
        if (to == AutomaticAccelerationFieldEvidenceCampaignState.BlockedPrivateMode)
            return from != AutomaticAccelerationFieldEvidenceCampaignState.Completed;
        return from switch
        {
            AutomaticAccelerationFieldEvidenceCampaignState.NotEvaluated =>
                to == AutomaticAccelerationFieldEvidenceCampaignState.AwaitingAccelerationReady,
            AutomaticAccelerationFieldEvidenceCampaignState.BlockedPrivateMode =>
                to == AutomaticAccelerationFieldEvidenceCampaignState.AwaitingAccelerationReady,
            AutomaticAccelerationFieldEvidenceCampaignState.AwaitingAccelerationReady =>
                to == AutomaticAccelerationFieldEvidenceCampaignState.Generating,
            AutomaticAccelerationFieldEvidenceCampaignState.Generating =>
                to is AutomaticAccelerationFieldEvidenceCampaignState.AwaitingAccelerationReady
                    or AutomaticAccelerationFieldEvidenceCampaignState.PendingUpload
                    or AutomaticAccelerationFieldEvidenceCampaignState.PermanentFailure,
            AutomaticAccelerationFieldEvidenceCampaignState.PendingUpload =>
                to is AutomaticAccelerationFieldEvidenceCampaignState.UploadedAwaitingReceipt
                    or AutomaticAccelerationFieldEvidenceCampaignState.PermanentFailure,
            AutomaticAccelerationFieldEvidenceCampaignState.UploadSessionCreated =>
                to is AutomaticAccelerationFieldEvidenceCampaignState.PendingUpload
                    or AutomaticAccelerationFieldEvidenceCampaignState.UploadedAwaitingReceipt,
            AutomaticAccelerationFieldEvidenceCampaignState.UploadedAwaitingReceipt =>
                to is AutomaticAccelerationFieldEvidenceCampaignState.PendingUpload
                    or AutomaticAccelerationFieldEvidenceCampaignState.Completed,
            _ => false
        };
    }

    private void Schedule(DateTimeOffset next)
    {
        var delay = next - _utcNow();
        // An overdue time clamps to zero and the runner restarts at once.
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        // OnlyOnRanToCompletion skips the restart when disposal cancels the delay.
        _ = Task.Delay(delay, _lifetime.Token).ContinueWith(_ => StartRunner(),
            CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    private static bool IsTerminalOrBlocked(AutomaticAccelerationFieldEvidenceCampaignState state) =>
        state is AutomaticAccelerationFieldEvidenceCampaignState.BlockedPrivateMode
            or AutomaticAccelerationFieldEvidenceCampaignState.Completed
            or AutomaticAccelerationFieldEvidenceCampaignState.PermanentFailure;

    public void Dispose()
    {
        // Cancelling first ends pending waits, delays and uploads that use the lifetime token.
        _lifetime.Cancel(); _lifetime.Dispose(); _gate.Dispose();
    }
}
