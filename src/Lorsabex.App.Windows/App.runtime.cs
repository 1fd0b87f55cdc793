/*
 * Holds the per-operation state for App's runtime paths: startup, backend reconciliation, engine
 * replacement, CPU fallback, model switching, personal features and telemetry. Each scope bundles
 * the values one operation needs and exposes small methods that the operation calls in sequence or
 * hands off as delegates. Chained scopes point back to their parent, for example initialization to
 * replacement to reconcile, so a later stage can read the model path, cancellation token and
 * backend decision chosen earlier. The commit methods do the actual swap: they replace App's
 * dictation session and loaded-model fields, rebind the overlay and hotkey controller to the new
 * session, and set the status back to Ready. The telemetry scopes turn those same fields into
 * validation, engine-swap and field-evidence events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.Startup;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Licensing;
using Lorsabex.Core.Platform;
using Lorsabex.Core.Usage;
using Lorsabex.Platform.Windows;
using Lorsabex.Platform.Windows.Hardware;

namespace Lorsabex.App.Windows;

public partial class App
{
    /// <summary>
    /// Pairs a backend validation result with the startup result whose hardware and runtime
    /// inventories are reported alongside it.
    /// </summary>
    private sealed class ValidationTelemetryScope
    {
        public Lorsabex.Core.Acceleration.BackendValidationResult
            validation;
        public Lorsabex.Core.Acceleration.AccelerationStartupResult
            result;

        /// <summary>
        /// Forwards the validation together with the startup result's Hardware and Runtime. The
        /// result field must be set before this runs, because it is dereferenced without a null
        /// check.
        /// </summary>
        internal Task
            TrackValidationAsync
            (ITelemetryService service)
            {
                return
                    service.TrackAccelerationValidationAsync
                    (
                        validation,
                        result.Hardware,
                        result.Runtime
                    );
            }
    }



    /// <summary>
    /// Carries a model id for use as a predicate over ModelMetadata, for example when finding a
    /// model in a list.
    /// </summary>
    private sealed class ModelIdScope
    {
        public string
            modelId;

        /// <summary>
        /// Uses an ordinal, case-sensitive comparison. With modelId "base", a model whose Id is
        /// "Base" does not match.
        /// </summary>
        internal bool
            Matches
            (ModelMetadata model)
            {
                return
                    string
                        .Equals
                        (
                            model.Id,
                            modelId,
                            StringComparison.Ordinal
                        );
            }
    }



    /// <summary>
    /// Shared state for reconciling the loaded engine with a new backend decision. The engine
    /// replacement and its telemetry reach this scope through EngineReplacementScope.reconcile.
    /// </summary>
    private sealed class BackendReconcileScope
    {
        public App
            app;
        public TranscriptionPathDecision
            decision;
        public string
            modelPath;
        public CancellationToken
            ct;
        public ModelMetadata
            activeModel;
        /// <summary>
        /// Reconcile predicate supplied by the caller. The methods shown here never read it.
        /// </summary>
        public Func<bool>
            reconcileCheck;
        /// <summary>
        /// Starts out unset. CommitReplacement fills it with ??= on first use, so later rebinds
        /// reuse the same delegate instead of creating a new one.
        /// </summary>
        public Func<Task<bool>>
            recoverCancelled;

        /// <summary>
        /// Writes the status and returns the same string. The BackendId "cpu" gets the
        /// compatible-mode wording; any other backend id, including one that differs only in case,
        /// gets the "faster" wording.
        /// </summary>
        internal string
            ShowSwitchingStatus()
            {
                return
                    app.
                    _viewModel.Status =
                    decision.BackendId ==
                    "cpu"
                        ? "Switching to compatible transcription..."
                        : "Enabling faster transcription...";
            }


        /// <summary>
        /// Does nothing when the view model is null, so it is safe to call on paths where the UI
        /// was never created. The tray is refreshed only when the status was actually changed.
        /// </summary>
        internal void
            RestoreReadyStatus()
            {
                if (app._viewModel != null)
                {
                    app._viewModel.Status =
                        "Ready";
                    app.UpdateTrayStatus();
                }
            }


        /// <summary>
        /// True only when three things hold: the active model is the currently loaded artifact, the
        /// policy says the backend needs reconciling, and the session is recording or reserved for
        /// calibration. A null session gives false because the property pattern does not match
        /// null.
        /// </summary>
        internal bool
            IsSessionBusy()
            {
                var a =
                    app.IsCurrentLoadedArtifact
                    (activeModel)
                    && AppStartupPolicy
                        .ShouldReconcileBackend
                        (
                            app._loadedModelId,
                            activeModel,
                            app._activeBackendId,
                            decision
                        );

                // Evaluated only when the first two checks pass, so the session state is never
                // read for a model that needs no reconcile.
                if (a)
                    a =
                        app._dictationSession
                        is
                        {
                            IsActive: true
                        }
                        or
                        {
                            IsCalibrationReserved: true
                        };

                return a;
            }


        /// <summary>
        /// Uses the same two preconditions as IsSessionBusy but requires a non-null session with
        /// both flags false. With a null session, both this method and IsSessionBusy return false,
        /// so callers cannot treat one as the negation of the other.
        /// </summary>
        internal bool
            IsSessionIdle()
            {
                return
                    app.IsCurrentLoadedArtifact
                    (activeModel)
                    &&
                    AppStartupPolicy
                        .ShouldReconcileBackend
                        (
                            app._loadedModelId,
                            activeModel,
                            app._activeBackendId,
                            decision
                        )
                    &&
                    app._dictationSession
                    is
                    {
                        IsActive: false,
                        IsCalibrationReserved: false
                    };
            }


        /// <summary>
        /// When no hotkey controller exists, returns a completed false instead of null, so callers
        /// can always await the result.
        /// </summary>
        internal Task<bool>
            RecoverCancelledAsync()
            {
                return
                    app._hotkeyController
                        ?.RecoverCancelledAsync()
                    ?? Task.FromResult
                    (
                        false
                    );
            }


        /// <summary>
        /// Same status restore as RestoreReadyStatus, kept as a separate entry point for after an
        /// engine swap.
        /// </summary>
        internal void
            RestoreReadyStatusAfterSwap()
            {
                if (app._viewModel != null)
                {
                    app._viewModel.Status =
                        "Ready";
                    app.UpdateTrayStatus();
                }
            }
    }



    /// <summary>
    /// Outcome of one engine replacement attempt. The initialization and failure scopes point at
    /// this object, so they read the same session and commit flag.
    /// </summary>
    private sealed class EngineReplacementScope
    {
        /// <summary>
        /// The session built around the new engine. CommitReplacement installs it into App.
        /// </summary>
        public DictationSession?
            replacementSession;
        /// <summary>
        /// Set only as the last step of CommitReplacement. It stays false if any earlier step of
        /// the commit throws.
        /// </summary>
        public bool
            replacementCommitted;
        /// <summary>
        /// Exception that ended the swap. TrackFailedSwapAsync reads its Message without a null
        /// check.
        /// </summary>
        public Exception
            ex;
        public App.BackendReconcileScope
            reconcile;

        /// <summary>
        /// Reports a failed swap with the actual backend fixed to "cpu", no elapsed time, and the
        /// exception message as the reason.
        /// </summary>
        internal Task
            TrackFailedSwapAsync
            (ITelemetryService service)
            {
                return
                    service
                        .TrackAccelerationEngineSwapAsync
                        (
                            reconcile.decision.BackendId,
                            "cpu",
                            reconcile.decision.EngineId,
                            reconcile.activeModel.Id,
                            false,
                            null,
                            ex.Message
                        );
            }
    }



    /// <summary>
    /// Holds the new engine, the backend it really uses and the timing of its initialization,
    /// nested under the replacement attempt.
    /// </summary>
    private sealed class EngineInitializationScope
    {
        public Lorsabex.Core.Asr.IAsrEngine
            newEngine;
        /// <summary>
        /// May differ from decision.BackendId. Both values are sent with swap telemetry, so the
        /// requested and the achieved backend can be compared.
        /// </summary>
        public string
            actualBackendId;
        public Stopwatch
            initStopwatch;
        public DictationSession?
            oldSession;
        public App.EngineReplacementScope
            replacement;

        /// <summary>
        /// Loads the model from the reconcile scope's path and honours the reconcile cancellation
        /// token.
        /// </summary>
        internal Task
            InitializeEngineAsync()
            {
                return
                    newEngine.InitializeAsync
                    (
                        replacement.reconcile.modelPath,
                        replacement.reconcile.ct
                    );
            }


        /// <summary>
        /// Installs the replacement session. The order matters: the old session is disposed first,
        /// then App's session, model id, artifact, engine id and backend id are updated, then the
        /// overlay and hotkey controller are pointed at the new session, and only then is the
        /// status set and the commit flag raised.
        /// </summary>
        internal void
            CommitReplacement()
            {
                // Disposed before the new session is assigned, so for a short time neither session
                // is usable.
                oldSession?.Dispose();

                replacement.reconcile.app._dictationSession =
                    replacement.replacementSession;

                replacement
                    .reconcile.app._loadedModelId =
                        replacement.reconcile.activeModel.Id;

                replacement
                    .reconcile.app._loadedModelArtifact =
                        replacement.reconcile.activeModel;

                replacement
                    .reconcile.app._loadedEngineId =
                        newEngine.EngineId;

                replacement
                    .reconcile.app._activeBackendId =
                        actualBackendId;

                // The overlay is rebound only if one exists. The recover delegate is created once
                // and stored in the reconcile scope through ??=.
                if (replacement.reconcile.app._overlayController != null)
                {
                    DictationOverlayBinder
                        .Bind
                        (
                            replacement
                                .reconcile.app._dictationSession,
                            replacement
                                .reconcile.app._overlayController,
                            replacement
                                .reconcile.recoverCancelled
                            ??= () =>
                                replacement.reconcile.app._hotkeyController
                                    ?.RecoverCancelledAsync()
                                ?? Task.FromResult
                                (
                                    false
                                ),
                            replacement
                                .reconcile.app._hotkeyController
                                    ?.RecoveryWindow,
                            replacement
                                .reconcile.app
                                    .ShowMicrophoneRecoveryAsync,
                            null
                        );
                }

                // The hotkey controller must see the new session, or the next hotkey press would
                // drive the disposed one.
                replacement
                    .reconcile.app._hotkeyController
                        ?.UpdateSession
                        (
                            replacement
                                .reconcile.app._dictationSession
                        );

                // Unlike RestoreReadyStatus, there is no null check here, so the view model must
                // already exist when a replacement is committed.
                replacement
                    .reconcile.app._viewModel.Status =
                        "Ready";

                replacement
                    .reconcile.app.UpdateTrayStatus();

                // Kept as the final statement so that a true value means every commit step ran.
                replacement.replacementCommitted =
                    true;
            }


        /// <summary>
        /// The elapsed time is truncated by the cast to long; 1234.9 ms is reported as 1234. The
        /// success flag is true and the reason is null.
        /// </summary>
        internal Task
            TrackSuccessfulSwapAsync
            (ITelemetryService service)
            {
                return
                    service
                        .TrackAccelerationEngineSwapAsync
                        (
                            replacement.reconcile.decision.BackendId,
                            actualBackendId,
                            replacement.reconcile.decision.EngineId,
                            replacement.reconcile.activeModel.Id,
                            true,
                            (long)initStopwatch.Elapsed
                                .TotalMilliseconds,
                            null
                        );
            }
    }



    /// <summary>
    /// Failure record for an engine that was created but failed during initialization, as opposed
    /// to a replacement that failed earlier.
    /// </summary>
    private sealed class EngineInitializationFailureScope
    {
        public string
            message;
        public App.EngineInitializationScope
            initialization;

        /// <summary>
        /// Unlike EngineReplacementScope.TrackFailedSwapAsync, this reports the real
        /// actualBackendId and the stopwatch time up to the failure, with the given message as the
        /// reason.
        /// </summary>
        internal Task
            TrackFailedSwapAsync
            (ITelemetryService service)
            {
                return
                    service
                        .TrackAccelerationEngineSwapAsync
                        (
                            initialization.replacement.reconcile.decision.BackendId,
                            initialization.actualBackendId,
                            initialization.replacement.reconcile.decision.EngineId,
                            initialization.replacement.reconcile.activeModel.Id,
                            false,
                            (long)initialization.initStopwatch.Elapsed
                                .TotalMilliseconds,
                            message
                        );
            }
    }



    /// <summary>
    /// Values for one field-evidence campaign lifecycle event. The app reference supplies the
    /// hardware, engine and backend cohorts at the moment the event is sent.
    /// </summary>
    private sealed class FieldEvidenceLifecycleScope
    {
        public string
            stage;
        public string
            result;
        public string?
            reason;
        public int
            attemptNumber;
        public string?
            collectionProfile;
        public bool
            hasPendingBundle;
        public TimeSpan?
            elapsed;
        public string?
            httpStatusClass;
        public App
            app;

        internal Task
            TrackLifecycleAsync
            (ITelemetryService service)
            {
                // Cohort values are read from App when this runs, not when the scope is filled, so
                // a backend swap in between changes what is reported.
                return
                    service
                        .TrackAccelerationFieldEvidenceCampaignLifecycleAsync
                        (
                            new AccelerationFieldEvidenceCampaignLifecycleTelemetry
                            {
                                Stage =
                                    stage,
                                Result =
                                    result,
                                Reason =
                                    reason,
                                AttemptNumber =
                                    attemptNumber,
                                CollectionProfile =
                                    collectionProfile,
                                HasPendingBundle =
                                    hasPendingBundle,
                                Elapsed =
                                    elapsed,
                                HttpStatusClass =
                                    httpStatusClass,
                                HardwareCohort =
                                    ResolveAccelerationHardwareCohort
                                        (
                                            app
                                                ._lastHardwareInventory
                                        ),
                                EngineId =
                                    ResolveAccelerationEngineCohort
                                        (
                                            app
                                                ._lastAccelerationStartupResult
                                                ?.SelectedBackendDecision
                                                ?.EngineId
                                            ?? app
                                                ._modelManager
                                                ?.ActiveModel
                                                ?.EngineId
                                        ),
                                RequestedBackend =
                                    ResolveAccelerationBackendCohort
                                        (
                                            app
                                                ._lastAccelerationStartupResult
                                                ?.RequestedBackendId
                                        ),
                                SelectedBackend =
                                    ResolveAccelerationBackendCohort
                                        (
                                            app
                                                ._lastAccelerationStartupResult
                                                ?.SelectedBackendId
                                        ),
                                ActiveBackend =
                                    ResolveAccelerationBackendCohort
                                        (
                                            app._activeBackendId
                                        ),
                                AccelerationOutcome =
                                    ResolveAccelerationOutcome
                                        (
                                            app
                                                ._lastAccelerationStartupResult,
                                            app._activeBackendId
                                        )
                            }
                        );
            }
    }




    /// <summary>
    /// State for falling back to CPU transcription for one model, shared with
    /// CpuFallbackSessionScope through its fallback field.
    /// </summary>
    private sealed class CpuFallbackScope
    {
        public CancellationToken
            ct;
        public App
            app;
        public ModelMetadata
            model;
        /// <summary>
        /// Filled on first bind in CpuFallbackSessionScope.CommitSession and reused after that.
        /// </summary>
        public Func<Task<bool>>
            recoverCancelled;

        internal Task<bool>
            RecoverCancelledAsync()
            {
                return
                    app._hotkeyController
                        ?.RecoverCancelledAsync()
                    ?? Task.FromResult
                    (
                        false
                    );
            }
    }



    /// <summary>
    /// The CPU engine and the sessions involved in one fallback.
    /// </summary>
    private sealed class CpuFallbackSessionScope
    {
        public Lorsabex.Core.Asr.IAsrEngine
            cpuEngine;
        public string
            modelPath;
        public DictationSession?
            oldSession;
        public DictationSession
            newSession;
        public App.CpuFallbackScope
            fallback;

        /// <summary>
        /// Uses the fallback's cancellation token, so cancelling the fallback also cancels model
        /// loading.
        /// </summary>
        internal Task
            InitializeEngineAsync()
            {
                return
                    cpuEngine.InitializeAsync
                    (
                        modelPath,
                        fallback.ct
                    );
            }


        /// <summary>
        /// Same commit order as CommitReplacement: the old session is disposed first. The backend
        /// id is always set to "cpu", whatever engine the model was using before.
        /// </summary>
        internal void
            CommitSession()
            {
                oldSession?.Dispose();

                fallback.app._dictationSession =
                    newSession;

                fallback.app._loadedModelId =
                    fallback.model.Id;

                fallback.app._loadedModelArtifact =
                    fallback.model;

                fallback.app._loadedEngineId =
                    cpuEngine.EngineId;

                fallback.app._activeBackendId =
                    "cpu";

                // The ?? with an assignment caches the recover delegate, the same as ??=
                // elsewhere.
                if (fallback.app._overlayController != null)
                    DictationOverlayBinder.Bind
                    (
                        fallback.app._dictationSession,
                        fallback.app._overlayController,
                        fallback.recoverCancelled ?? (
                            fallback.recoverCancelled = () =>
                                fallback.app._hotkeyController?.RecoverCancelledAsync()
                                ?? Task.FromResult(false)
                        ),
                        fallback.app._hotkeyController
                            ?.RecoveryWindow,
                        fallback.app.ShowMicrophoneRecoveryAsync,
                        null
                    );

                fallback.app._hotkeyController?.UpdateSession(fallback.app._dictationSession);

                // The acceleration panel is refreshed only when all three cached inventories
                // exist. If any is still null, for example because startup probing has not
                // finished, the panel keeps its old state.
                if (fallback.app._lastHardwareInventory != null
                    && fallback.app._lastRuntimeInventory != null
                    && fallback.app._lastCapabilities != null)
                {
                    fallback.app._dashboardViewModel?.AccelerationViewModel.LoadState
                    (
                        fallback.app._lastHardwareInventory,
                        fallback.app._lastRuntimeInventory,
                        fallback.app._lastCapabilities,
                        fallback.app._directMlValidation,
                        fallback.app._activeBackendId
                    );
                }

                // No null check on the view model here, so this path expects the UI to exist.
                fallback.app._viewModel.Status =
                    "Ready";

                fallback.app.UpdateTrayStatus();
            }
    }



    /// <summary>
    /// State for switching to a user-selected model. Its status helpers write straight to the view
    /// model and assume it is not null.
    /// </summary>
    private sealed class ModelSwitchScope
    {
        public App
            app;
        public ModelMetadata
            model;
        public CancellationToken
            ct;
        public Func<Task<bool>>
            recoverCancelled;

        /// <summary>
        /// Returns the string it assigned, so callers can use it as an expression.
        /// </summary>
        internal string
            ShowSwitchingStatus()
            {
                return
                    app._viewModel.Status =
                        "Switching model...";
            }


        /// <summary>
        /// Used when the model is not available locally. It refreshes the model list status and the
        /// tray along with the message.
        /// </summary>
        internal void
            ShowDownloadRequiredStatus()
            {
                app._viewModel.Status =
                    "Download the selected model to use it";

                app._viewModel
                    .RefreshModelStatus();

                app.UpdateTrayStatus();
            }


        /// <summary>
        /// Converts a 0 to 1 fraction into a whole percentage. Example: 0.456 becomes 45.6, which
        /// rounds to 46. 0.005 becomes 0.5, which rounds away from zero to 1. 1.2 is clamped to 100
        /// and -0.1 to 0.
        /// </summary>
        internal void
            ReportDownloadProgress
            (double p)
            {
                var percent =
                    (int)
                    Math.Max
                    (
                        0,
                        Math.Min
                        (
                            100,
                            Math.Round
                            (
                                p * 100,
                                MidpointRounding
                                    .AwayFromZero
                            )
                        )
                    );

                // Queued on the UI dispatcher without waiting, so the status update runs on the
                // thread that owns the view model wherever the progress callback fires.
                app.Dispatcher.InvokeAsync(() =>
                    app._viewModel.Status =
                    "Downloading model ("
                    + percent
                    + "%)");
            }


        internal string
            ShowUnavailableStatus()
            {
                return
                    app._viewModel.Status =
                        "Model unavailable";
            }


        /// <summary>
        /// Returns a completed false when there is no hotkey controller.
        /// </summary>
        internal Task<bool>
            RecoverCancelledAsync()
            {
                return
                    app._hotkeyController
                        ?.RecoverCancelledAsync()
                    ?? Task.FromResult
                    (
                        false
                    );
            }


        internal string
            ShowErrorStatus()
            {
                return
                    app._viewModel.Status =
                        "Error switching model";
            }


        internal void
            RefreshModelStatus()
            {
                app._viewModel
                    .RefreshModelStatus();
            }
    }




    /// <summary>
    /// Download and engine state for one model switch, linked to its ModelSwitchScope.
    /// </summary>
    private sealed class ModelSwitchSessionScope
    {
        /// <summary>
        /// Receives download progress; its callback is expected to be ReportDownloadProgress.
        /// </summary>
        public System.Progress<double>
            progress;
        public Lorsabex.Core.Asr.IAsrEngine
            newEngine;
        public string
            modelPath;
        public DictationSession
            newSession;
        public string
            actualBackendId;
        public ModelRuntimeResolution?
            runtimeResolution;
        public App.ModelSwitchScope
            modelSwitch;

        /// <summary>
        /// Resolves to a string from the model manager, which this scope's modelPath is expected to
        /// hold for InitializeEngineAsync.
        /// </summary>
        internal Task<string>
            EnsureModelAvailableAsync()
            {
                return
                    modelSwitch.app._modelManager
                        .EnsureModelAvailableAsync
                        (
                            modelSwitch.model,
                            progress,
                            modelSwitch.ct
                        );
            }


        /// <summary>
        /// Example: for EngineId "x" the status is "Loading x model...".
        /// </summary>
        internal string
            ShowLoadingStatus()
            {
                return
                    modelSwitch.app._viewModel.Status =
                    "Loading "
                    + newEngine.EngineId
                    + " model...";
            }


        internal Task
            InitializeEngineAsync()
            {
                return
                    newEngine.InitializeAsync
                    (
                        modelPath,
                        modelSwitch.ct
                    );
            }


        /// <summary>
        /// Unlike the reconcile and fallback commits, this keeps the old session alive until the
        /// new one has been bound to the overlay and hotkey controller. It then disposes the old
        /// session and refreshes the status, model status and tray.
        /// </summary>
        internal void
            CommitSession()
            {
                // Captured before the field is overwritten, since the field is the only other
                // reference the code has to the old session.
                var oldSession =
                    modelSwitch.app._dictationSession;

                modelSwitch.app._dictationSession =
                    newSession;

                modelSwitch.app._loadedModelId =
                    modelSwitch.model.Id;

                modelSwitch.app._loadedModelArtifact =
                    modelSwitch.model;

                modelSwitch.app._loadedEngineId =
                    newEngine.EngineId;

                modelSwitch.app._activeBackendId =
                    actualBackendId;

                if (modelSwitch.app._overlayController
                    != null)
                    DictationOverlayBinder
                        .Bind
                        (
                            modelSwitch.app._dictationSession,
                            modelSwitch.app._overlayController,
                            modelSwitch.recoverCancelled ??= () =>
                            modelSwitch.app
                                ._hotkeyController
                                    ?.RecoverCancelledAsync()
                            ?? Task.FromResult
                            (false),
                            modelSwitch.app
                                ._hotkeyController
                                    ?.RecoveryWindow,
                            modelSwitch.app
                                .ShowMicrophoneRecoveryAsync,
                            null
                        );

                if (modelSwitch.app._hotkeyController
                    != null)
                {
                    modelSwitch.app
                        ._hotkeyController
                            .UpdateSession
                            (
                                modelSwitch.app._dictationSession
                            );
                }

                // Disposed after rebinding, so the hotkey controller never points at a disposed
                // session during the switch.
                oldSession?.Dispose();

                modelSwitch.app._viewModel.Status =
                    "Ready";

                modelSwitch.app._viewModel
                    .RefreshModelStatus();

                modelSwitch.app.UpdateTrayStatus();
            }


        /// <summary>
        /// Starts acceleration setup for the newly switched model in the background. The runtime
        /// context is null when no runtime resolution was recorded.
        /// </summary>
        internal void
            StartAccelerationInitialization()
            {
                modelSwitch.app
                    .StartAccelerationInitializationInBackground
                    (
                        modelSwitch.model,
                        modelPath,
                        runtimeResolution?.Context,
                        false,
                        true
                    );
            }
    }



    /// <summary>
    /// Holds one precomputed percentage for a status update, so the deferred call shows the value
    /// at the moment it was captured.
    /// </summary>
    private sealed class DownloadProgressScope
    {
        public int
            percent;
        public App.ModelSwitchScope
            modelSwitch;

        internal string
            ShowDownloadProgress()
            {
                return
                    modelSwitch.app._viewModel.Status =
                    "Downloading model ("
                    + percent
                    + "%)";
            }
    }




    /// <summary>
    /// Wires the personal dictionary, usage recording and streak tracking to App's settings and
    /// view model events.
    /// </summary>
    private sealed class PersonalFeaturesScope
    {
        public Lorsabex.App.Windows.Services.PersonalDictionaryRepository
            dictionaryRepository;
        public Lorsabex.Core.Dictation.PersonalDictionaryMatcher
            dictionaryMatcher;
        public Lorsabex.App.Windows.Services.UsageSessionRecorder
            usageRecorder;
        public App
            app;
        public IPersonalUsageQueryService
            personalUsageQueryService;

        internal void
            OnDictionaryChanged
            (object? sender, EventArgs args)
        {
            RebuildDictionarySnapshot();
        }


        /// <summary>
        /// Takes a repository snapshot and compiles it into the matcher, then logs the entry count
        /// and the compile time in milliseconds. It runs on every dictionary change, so the cost
        /// grows with the size of the dictionary.
        /// </summary>
        internal void
            RebuildDictionarySnapshot()
        {
            var stopwatch =
                Stopwatch.StartNew();

            var entries =
                dictionaryRepository
                    .GetSnapshot
                    ();

            dictionaryMatcher
                .Compile
                (
                    entries
                );

            stopwatch.Stop();

            DebugLog
                .LogDiagnostic
                (
                    "dictionary_snapshot_compiled",
                    "Personal dictionary matcher snapshot compiled.",
                    LogSeverity.Info,
                    LogCategory.System,
                    "PersonalDictionaryMatcher",
                    "success",
                    null,
                    null,
                    new Dictionary
                    <string, object?>
                    {
                        ["entryCount"] =
                            entries
                                .Count,
                        ["durationMs"] =
                            stopwatch
                                .Elapsed
                                .TotalMilliseconds
                    }
                );
        }


        /// <summary>
        /// Collection counts as available only when personal usage collection is on and private
        /// mode is off. Example: collection on with private mode on gives false. Any exception is
        /// logged by type name only and swallowed, so fire-and-forget callers never see it fail.
        /// </summary>
        internal async Task
            ObserveStreakAvailabilityAsync()
        {
            try
            {
                // Uses local time for the date, so the day boundary follows the machine's time
                // zone.
                await usageRecorder.ObserveStreakCollectionAvailabilityAsync(
                        DateOnly.FromDateTime(DateTime.Now),
                        app._viewModel.Settings.CollectPersonalUsage && !app._viewModel.Settings.PrivateMode)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                DebugLog.LogDiagnostic("streak_availability_record_failed", "Could not record streak collection availability: " + ex.GetType().Name + ".",
                    LogSeverity.Info, LogCategory.System, "StreakFreeze");
            }
        }


        internal Task<int>
            ApplyRetentionAsync
            (DateTimeOffset cutoff)
        {
            return
                usageRecorder
                    .ApplyRetentionAsync
                    (
                        cutoff
                    );
        }


        /// <summary>
        /// Clears all usage data first, then records availability again, so the streak state
        /// matches the current settings after the wipe.
        /// </summary>
        internal async Task
            ResetUsageAsync()
        {
            await usageRecorder
                .ResetAllAsync();

            await ObserveStreakAvailabilityAsync()
                .ConfigureAwait
                    (true);
        }


        internal DictationSession?
            GetDictationSession()
        {
            return
                app
                    ._dictationSession;
        }


        /// <summary>
        /// Prefers App._settings and falls back to the view model's settings. Returns null when
        /// neither has a value.
        /// </summary>
        internal string?
            GetPreferredAudioInputDeviceId()
        {
            return
                app
                    ._settings
                    ?.PreferredAudioInputDeviceId
                ?? app
                    ._viewModel
                    ?.Settings
                    .
                    PreferredAudioInputDeviceId;
        }


        /// <summary>
        /// A PrivateMode or "PersonalUsageRetention" change re-records streak availability. A
        /// PrivateMode change also notifies the field evidence coordinator. Destination restriction
        /// is applied only when private mode is now on.
        /// </summary>
        internal void
            OnSettingsPropertyChanged
            (object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName
                is
                nameof
                (AppSettings.PrivateMode
                    )
                or
                "PersonalUsageRetention"
            )
            {
                // Discarding the task is acceptable because ObserveStreakAvailabilityAsync catches
                // its own exceptions.
                _ = ObserveStreakAvailabilityAsync();
            }

            if (args.PropertyName
                == nameof
                (AppSettings
                    .PrivateMode
                    )
            )
            {
                app._automaticFieldEvidenceCoordinator
                    ?.NotifyPrivacySettingsChanged();
            }

            // A null settings object counts as private mode off, so no restriction is applied.
            if (args.PropertyName
                == nameof
                (AppSettings
                    .PrivateMode
                    )
                && (app._settings
                    ?.PrivateMode
                    ?? false)
            )
            {
                app
                    .ApplyDestinationPrivacyRestriction
                    ();
            }
        }


        /// <summary>
        /// The view model path repeats the PrivateMode handling but does not notify the field
        /// evidence coordinator.
        /// </summary>
        internal void
            OnViewModelPropertyChanged
            (object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName
                == "PrivateMode"
            )
            {
                _ = ObserveStreakAvailabilityAsync();
            }

            if (args.PropertyName
                == "PrivateMode"
                && (app._settings
                    ?.PrivateMode
                    ?? false)
            )
            {
                app
                    .ApplyDestinationPrivacyRestriction
                    ();
            }
        }


        /// <summary>
        /// Falls back to ThinkingOrb when the view model is null.
        /// </summary>
        internal TranscriptionOverlayStyle
            GetOverlayStyle()
        {
            return
                app
                    ._viewModel
                    ?.TranscriptionOverlayStyle
                ?? TranscriptionOverlayStyle
                    .ThinkingOrb;
        }


        /// <summary>
        /// Timer handler. The maintenance check is started and its task discarded, so an exception
        /// from it is not observed here.
        /// </summary>
        internal void
            OnWorkdayStreakTick
            (object? sender, EventArgs args)
        {
            _ = app.CheckWorkdayStreakMaintenanceAsync(personalUsageQueryService);
        }


        /// <summary>
        /// Assumes the dashboard view model exists; it is dereferenced without a null check.
        /// </summary>
        internal async Task
            PresentAutomaticRecapAsync()
        {
            await
                app
                    ._dashboardViewModel
                    .PersonalUsageViewModel
                    .TryPresentAutomaticRecapAsync()
                    .ConfigureAwait
                        (true);
        }
    }




    /// <summary>
    /// Startup callbacks: window activation, global exception handlers, the crash recovery prompt
    /// and the start of background initialization.
    /// </summary>
    private sealed class StartupScope
    {
        public App
            app;
        /// <summary>
        /// Crash artifacts found at launch. Their count is shown in the recovery dialog and the
        /// same list is marked reviewed or discarded.
        /// </summary>
        public IReadOnlyList
            <Lorsabex.App.Windows.Services.CrashArtifact>
            discoveredCrashArtifacts;
        public Lorsabex.App.Windows.Services.CrashArtifactService
            crashArtifactService;
        public Action?
            activateDashboard;

        /// <summary>
        /// Dispatcher.Invoke blocks the calling thread until activation has run on the UI thread.
        /// The method-group delegate is created once and cached.
        /// </summary>
        internal void
            ActivateDashboardOnDispatcher()
        {
            app.Dispatcher.Invoke(activateDashboard ??= ActivateDashboard);
        }


        /// <summary>
        /// Does nothing before the dashboard window exists.
        /// </summary>
        internal void
            ActivateDashboard()
        {
            if (app._dashboardWindow != null)
                WindowManagementService.ActivateWindow(app._dashboardWindow);
        }


        /// <summary>
        /// ExceptionObject is not always an Exception, so a generic exception is created so that
        /// HandleCriticalError always gets one.
        /// </summary>
        internal void
            OnUnhandledException
            (object? s, UnhandledExceptionEventArgs args)
        {
            app.HandleCriticalError
            (
                args.ExceptionObject as Exception
                    ?? new Exception
                           (
                               "Unknown Unhandled Exception"
                           )
            );
        }


        internal void
            OnDispatcherUnhandledException
            (
                object sender,
                System.Windows.Threading
                    .DispatcherUnhandledExceptionEventArgs
                    args
            )
        {
            // Marking the exception handled stops WPF's default shutdown, so HandleCriticalError
            // decides what happens next.
            args.Handled =
                true;

            app.HandleCriticalError
                (
                    args.Exception
                );
        }


        /// <summary>
        /// Shows the modal dialog, then acts on the choice. Review opens diagnostics and marks the
        /// artifacts reviewed. Discard deletes them through the service. Any other choice leaves
        /// them untouched for the next launch.
        /// </summary>
        internal void
            ShowCrashRecovery()
        {
            var recovery =
                new CrashRecoveryWindow
                    (
                        discoveredCrashArtifacts.Count
                    );

            recovery.ShowDialog();

            if (recovery.SelectedAction
                == CrashRecoveryAction
                    .Review
            )
            {
                app.ShowDiagnostics();

                // Failing to mark the artifacts reviewed is logged by exception type only, so the
                // artifacts may appear again next time.
                try
                {
                    crashArtifactService
                        .MarkReviewed
                        (
                            discoveredCrashArtifacts
                        );
                }
                catch (Exception ex)
                {
                    DebugLog
                        .LogDiagnostic
                        (
                            "crash_artifact_review_mark_failed",
                            "[App] Could not mark crash artifacts as reviewed: "
                                + ex
                                    .GetType()
                                    .Name
                                + ".",
                            LogSeverity
                                .Warning,
                            LogCategory
                                .System,
                            "App",
                            "failed",
                            "DIAG-CRASH-002"
                        );
                }

                return;
            }

            // Any action other than Review or Discard returns here without changing the artifacts.
            if (recovery.SelectedAction
                !=
                CrashRecoveryAction
                    .Discard
            )
            {
                return;
            }

            try
            {
                crashArtifactService.Discard(discoveredCrashArtifacts);
            }
            catch (Exception ex)
            {
                DebugLog.LogDiagnostic("crash_artifact_discard_failed",
                    "[App] Could not discard crash artifacts: " + ex.GetType().Name + ".",
                    LogSeverity.Warning, LogCategory.System, "App", "failed",
                    "DIAG-CRASH-002");
            }
        }


        internal async Task
            InitializeBackgroundAsync()
        {
            await
                app.InitializeApplicationAsync
                    ();
        }
    }



    /// <summary>
    /// Values gathered during application initialization: the licence control result, hardware
    /// service, chosen model and engine, and the outcome of hotkey registration.
    /// </summary>
    private sealed class InitializationScope
    {
        public Lorsabex.Core.Licensing.AppControlResult
            controlResult;
        public WindowsHardwareService
            hardwareService;
        public ModelMetadata
            selectedModel;
        public Lorsabex.Core.Asr.IAsrEngine
            engine;
        public string
            modelPath;
        public Lorsabex.App.Windows.Services.HotkeySoundPlayer
            soundPlayer;
        /// <summary>
        /// Written by RegisterHotkeys so the caller can read the outcome after the call.
        /// </summary>
        public bool
            hotkeyRegistered;
        public App
            app;

        internal void
            ApplyControlResult()
        {
            app._dashboardViewModel
                ?.ApplyAppControlResult
                    (
                        controlResult
                    );
        }


        /// <summary>
        /// Unlike ApplyControlResult, which only updates the dashboard, this lets App act on a
        /// blocking result.
        /// </summary>
        internal void
            EnforceControlResult()
        {
            app
                .EnforceBlockingAppControlResult
                (
                    controlResult
                );
        }


        internal void
            InitializeViewModel()
        {
            app._viewModel.Initialize
                (
                    app
                        ._modelManager,
                    hardwareService,
                    app
                        ._metricsRecorder
                );
        }


        internal string
            ShowLoadingStatus()
        {
            return
                app._viewModel.Status =
                    "Loading "
                    + engine.EngineId
                    + " model...";
        }


        /// <summary>
        /// Passes the default token, so loading the startup model cannot be cancelled.
        /// </summary>
        internal Task
            InitializeEngineAsync()
        {
            return
                engine.InitializeAsync
                (
                    modelPath,
                    default
                );
        }


        internal void
            RegisterModelUnavailable()
        {
            app
                ._viewModel
                    .RegisterAutomaticModelFailure
                    (
                        selectedModel,
                        "The selected model is not available locally."
                    );
        }


        /// <summary>
        /// Builds the hotkey controller around the current session, tries the user's shortcut, and
        /// falls back to the default shortcut if that fails. Example: a user shortcut that is
        /// already taken fails, the default registers, and the default is saved into settings so
        /// later launches use it.
        /// </summary>
        internal void
            RegisterHotkeys()
        {
            Lorsabex.Core.Diagnostics.DebugLog.Log(
                "[App] Registering hotkeys...");

            // The controller is created before registration, so it exists even if no hotkey
            // registers. The engine-switch predicate lets it check App.IsEngineSwitchInProgress.
            app._hotkeyController =
                new DictationHotkeyController
                (
                    new HotkeyService
                        (),
                    app._dictationSession,
                    app._viewModel,
                    soundPlayer,
                    app._settings
                    ,
                    1,
                    null,
                    new SystemAudioMuteService
                        (),
                    app
                        .IsEngineSwitchInProgress,
                    app
                        ._incidentLifecycleManager
                );

            var shortcut =
                AppHotkeys
                    .ResolveDictation
                        (
                            app._settings
                        );

            var hotkeyRegistered =
                app._hotkeyController
                    .Initialize
                    (
                        shortcut.Modifiers,
                        shortcut.Key
                    );

            // The fallback is tried only when the user's shortcut differs from the default.
            // Retrying the same combination would fail again.
            if (!hotkeyRegistered
                &&
                shortcut
                    != AppHotkeys
                           .DefaultDictation
            )
            {
                hotkeyRegistered =
                    app._hotkeyController
                        .Initialize
                        (
                            AppHotkeys
                                .DefaultDictation
                                .Modifiers,
                            AppHotkeys
                                .DefaultDictation
                                .Key
                        );

                // Settings are overwritten only when the default actually registered. A failed
                // fallback keeps the user's choice.
                if (hotkeyRegistered)
                {
                    app._settings
                            .ActivationHotkeyModifiers =
                        AppHotkeys
                            .DefaultDictation
                            .Modifiers;

                    app._settings
                            .ActivationHotkeyKey =
                        AppHotkeys
                            .DefaultDictation
                            .Key;

                    app._viewModel
                        .SaveSettings
                            ();
                }
            }

            // The status becomes Ready only on success. Otherwise it keeps its earlier value.
            if (hotkeyRegistered)
                app._viewModel.Status =
                    "Ready";

            // The local variable has the same name as the field, so this. is needed to store the
            // result.
            this.hotkeyRegistered =
                hotkeyRegistered;

            app.UpdateTrayStatus();

            Lorsabex.Core.Diagnostics.DebugLog.Log(
                $"[App] Hotkey registration: {hotkeyRegistered}");
        }
    }



    /// <summary>
    /// Progress sink for downloading the runtime that the selected startup model needs.
    /// </summary>
    private sealed class RuntimeDownloadScope
    {
        public System.Progress<double>
            progress;
        public App.InitializationScope
            initialization;

        /// <summary>
        /// No cancellation token is passed, so this download cannot be cancelled.
        /// </summary>
        internal Task<ModelRuntimeResolution>
            EnsureRuntimeAvailableAsync()
        {
            return
                initialization.app
                    ._modelManager
                    .EnsureModelRuntimeAvailableAsync
                    (
                        initialization.selectedModel,
                        progress
                    );
        }
    }



    /// <summary>
    /// Records that the active model's engine could not be initialized, so the view model can mark
    /// the automatic choice as failed.
    /// </summary>
    private sealed class EngineFailureScope
    {
        public ModelMetadata
            activeModel;
        public App.InitializationScope
            initialization;

        internal void
            RegisterEngineFailure()
        {
            initialization.app
                ._viewModel
                    .RegisterAutomaticModelFailure
                    (
                        activeModel,
                        "The selected engine could not be initialized."
                    );
        }
    }
}
