/*
 * Connects the app's acceleration work to dictation sessions. It starts and feeds an automatic
 * field-evidence campaign, maps hardware, engine and backend ids to fixed telemetry labels, and
 * picks a CPU or accelerated transcription path. It builds dictation sessions, adding a runtime
 * performance watchdog when the backend maps to a capability id. When that watchdog reports a slow
 * accelerated backend, the session is swapped for a CPU one. Shared fields such as _settings,
 * _activeBackendId and _dictationSession tie these steps together. The CPU swap and debounced
 * model switches are kept apart by _modelSwitchSemaphore and by cancellation tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Lorsabex.Core;
using Lorsabex.Core.Acceleration;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.Startup;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Asr.Languages;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Platform;
using Lorsabex.Core.Destinations;
using Lorsabex.Core.Dictation;
using Lorsabex.Core.Diagnostics;
using Lorsabex.Core.Hardware;
using Lorsabex.Core.Output;
using Lorsabex.Core.Usage;
using Lorsabex.Platform.Windows;
using Lorsabex.Platform.Windows.Acceleration;
using WinApp = System.Windows.Application;

using HardwareInfoModel = Lorsabex.Core.Hardware.HardwareInfo;

namespace Lorsabex.App.Windows
{
	public partial class App : WinApp
	{
		/// <summary>
		/// Builds the campaign coordinator from a store, an uploader, a private-mode check, a
		/// telemetry callback and a callback that saves the campaign id into settings, then starts
		/// it for the current field test.
		/// </summary>
		private void InitializeAutomaticAccelerationFieldEvidenceCoordinator()
		{
			// Without its upload address the campaign is not started, so it is not spent on an upload that cannot be made.
			if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(AccelerationFieldEvidenceUploader.EndpointEnvironmentVariable)))
			{
				DebugLog.Log($"[App] Automatic field evidence is unavailable: {AccelerationFieldEvidenceUploader.EndpointEnvironmentVariable} is not set.");
				return;
			}

			// The lifecycle callback always reports collection profile "not-selected". Its attempt
			// number is read from the coordinator when the callback runs and is never below 1, so
			// an AttemptCount of 0, or no campaign yet, reports 1.
			_automaticFieldEvidenceCoordinator = new AutomaticAccelerationFieldEvidenceCampaignCoordinator(
				new AutomaticAccelerationFieldEvidenceCampaignStore(),
				new AccelerationFieldEvidenceUploader(),
				() => _settings?.PrivateMode == true,
				(stage, result, reason, pending, status) => TrackAutomaticFieldEvidenceLifecycle(
					stage: stage,
					result: result,
					reason: reason,
					collectionProfile: "not-selected",
					hasPendingBundle: pending,
					httpStatusClass: status,
					attemptNumber: Math.Max(1, _automaticFieldEvidenceCoordinator?.Current?.AttemptCount ?? 1)),
				campaignId =>
				{
					// If settings are not loaded, the campaign id is dropped and nothing is saved.
					if (_settings == null) return;
					_settings.AutomaticAccelerationFieldEvidenceCampaignId = campaignId;
					new AppSettingsStore().Save(_settings);
				});

			// The last argument tells Start whether settings already hold this field test's
			// campaign id, using an exact, case-sensitive match.
			_automaticFieldEvidenceCoordinator.Start(
				AccelerationFieldEvidenceService.CurrentFieldTestId,
				ApplicationVersionInfo.GetDisplayVersion(),
				string.Equals(
					_settings?.AutomaticAccelerationFieldEvidenceCampaignId,
					AccelerationFieldEvidenceService.CurrentFieldTestId,
					StringComparison.Ordinal));
		}

		/// <summary>
		/// Hands the coordinator a factory that builds the evidence bundle later. Nothing happens
		/// when the coordinator was never created because the upload endpoint is unset.
		/// </summary>
		private void SignalAutomaticAccelerationFieldEvidenceReady(
			IAccelerationOrchestrator? orchestrator,
			ModelMetadata activeModel,
			string modelPath,
			ModelRuntimeSourceContext modelSourceContext,
			HardwareInventory? hardware)
		{
			_automaticFieldEvidenceCoordinator?.SignalAccelerationReady(async (submissionId, outputDirectory, token) =>
			{
				// The profile is resolved when the factory runs, not when readiness is signalled.
				// Unknown hardware counts as not on AC power, and battery saver counts as on
				// unless the hardware reports false.
				var profile = AppStartupPolicy.ResolveAutomaticAccelerationFieldTestProfile(
					activeModel.EngineId,
					File.Exists(modelPath),
					hardware?.OnAcPower == true,
					hardware?.BatterySaverEnabled != false);
				var service = new AccelerationFieldEvidenceService();
				return await service.CreateAsync(
					new AccelerationFieldTestRequest
					{
						Profile = profile,
						ConsentAcceptedAtUtc = DateTimeOffset.UtcNow,
						AdvancedConsentAccepted = false,
						OutputDirectory = outputDirectory,
						UploadMode = "automatic-first-acceleration-validation",
						SubmissionId = submissionId,
						FieldTestId = _automaticFieldEvidenceCoordinator?.Current?.CampaignId
							?? AccelerationFieldEvidenceService.CurrentFieldTestId
					},
					orchestrator,
					activeModel,
					modelPath,
					requestedBackendId: _activeBackendId,
					recentLogs: DebugLog.GetRecentLogs(),
					cancellationToken: token,
					modelSourceContext: modelSourceContext,
					liveRuntimeStateProvider: CaptureLiveAccelerationRuntimeState)
					.ConfigureAwait(false);
			});
		}

		/// <summary>
		/// Called from the evidence factory, which may run off the UI thread. It re-enters itself
		/// through Dispatcher.Invoke so the session is always read on the UI thread, and the caller
		/// blocks until that finishes.
		/// </summary>
		private AccelerationLiveRuntimeState CaptureLiveAccelerationRuntimeState()
		{
			if (!Dispatcher.CheckAccess())
			{
				return Dispatcher.Invoke(CaptureLiveAccelerationRuntimeState);
			}

			// The backend falls back to _activeBackendId when there is no session or the session
			// reports none.
			var activeSession = _dictationSession;
			return new AccelerationLiveRuntimeState
			{
				ActualBackendId = activeSession?.ActualBackendId ?? _activeBackendId,
				RuntimeDetails = activeSession?.BackendRuntimeDetails,
				CapturedAt = DateTimeOffset.UtcNow
			};
		}

		/// <summary>
		/// Wraps the values in a scope object and queues them through TrackTelemetry, so the call
		/// returns at once and failures are only logged.
		/// </summary>
		private void TrackAutomaticFieldEvidenceLifecycle(
			string stage,
			string result,
			string reason,
			string collectionProfile,
			bool hasPendingBundle,
			TimeSpan? elapsed = null,
			string? httpStatusClass = null,
			int attemptNumber = 1)
		{
			TrackTelemetry(new FieldEvidenceLifecycleScope
			{
				stage = stage,
				result = result,
				reason = reason,
				attemptNumber = attemptNumber,
				collectionProfile = collectionProfile,
				hasPendingBundle = hasPendingBundle,
				elapsed = elapsed,
				httpStatusClass = httpStatusClass,
				app = this
			}.TrackLifecycleAsync);
		}

		/// <summary>
		/// Counts are checked before PrimaryGpu, so PrimaryGpu is read only for a single adapter.
		/// For example, one adapter with VendorId "10DE" gives "nvidia-dgpu". An AMD or Intel
		/// adapter counts as discrete only when IsIntegrated is exactly false, so a null flag gives
		/// the igpu label.
		/// </summary>
		private static string ResolveAccelerationHardwareCohort(HardwareInventory? hardware)
		{
			if (hardware == null) return "unknown";
			if (hardware.GpuAdapters.Count == 0) return "cpu-only";
			if (hardware.GpuAdapters.Count > 1) return "multi-gpu";

			var adapter = hardware.PrimaryGpu;
			if (IsHardwareVendor(adapter, "AMD", "1002"))
				return adapter.IsIntegrated == false ? "amd-dgpu" : "amd-igpu";
			if (IsHardwareVendor(adapter, "NVIDIA", "10DE")) return "nvidia-dgpu";
			if (IsHardwareVendor(adapter, "Intel", "8086"))
				return adapter.IsIntegrated == false ? "intel-dgpu" : "intel-igpu";
			return "unknown";
		}

		/// <summary>
		/// Matches on the PCI vendor id (ignoring case) or on the vendor text inside Vendor or
		/// Name. Because the caller tests AMD first, an adapter matching both AMD and Intel text is
		/// labelled AMD.
		/// </summary>
		private static bool IsHardwareVendor(HardwareAdapter adapter, string vendor, string vendorId) =>
			string.Equals(adapter.VendorId, vendorId, StringComparison.OrdinalIgnoreCase) ||
			adapter.Vendor.Contains(vendor, StringComparison.OrdinalIgnoreCase) ||
			adapter.Name.Contains(vendor, StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Keeps the engine label to a known set. Any id not listed, including a different casing,
		/// becomes "unknown".
		/// </summary>
		private static string ResolveAccelerationEngineCohort(string engineId) => engineId switch
		{
			"whisper-cpp" => "whisper-cpp",
			"sherpa-onnx" => "sherpa-onnx",
			"gemma-transformers" => "gemma-transformers",
			_ => "unknown"
		};

		/// <summary>
		/// Matching is case-sensitive, so "CPU" gives "unknown". A null id also gives "unknown".
		/// </summary>
		private static string ResolveAccelerationBackendCohort(string? backendId) => backendId switch
		{
			"cpu" => "cpu",
			"qnn" => "qnn",
			"cuda" => "cuda",
			"vulkan" => "vulkan",
			"directml" => "directml",
			"openvino" => "openvino",
			"amd-native" => "amd-native",
			"amd-npu" => "amd-npu",
			_ => "unknown"
		};

		/// <summary>
		/// Examples: active "vulkan" gives "accelerated-active". Active "cpu" with requested "cuda"
		/// gives "cpu-fallback". Active "cpu" with a null result gives "cpu-active". An
		/// unrecognised active id gives "unknown" whatever was requested.
		/// </summary>
		private static string ResolveAccelerationOutcome(AccelerationStartupResult? result, string activeBackendId)
		{
			var activeBackend = ResolveAccelerationBackendCohort(activeBackendId);
			if (activeBackend is "unknown")
				return "unknown";
			if (activeBackend != "cpu")
				return "accelerated-active";

			var requestedBackend = ResolveAccelerationBackendCohort(result?.RequestedBackendId);
			var selectedBackend = ResolveAccelerationBackendCohort(result?.SelectedBackendId);
			return requestedBackend is not "unknown" and not "cpu" ||
				selectedBackend is not "unknown" and not "cpu"
					? "cpu-fallback"
					: "cpu-active";
		}

		/// <summary>
		/// Missing hardware info becomes an empty HardwareInfo, and missing settings mean
		/// Automatic. CPU is forced when the preference calls for it; otherwise _pathDecider
		/// chooses.
		/// </summary>
		private TranscriptionPathDecision DecidePathForCurrentAccelerationPolicy(ModelMetadata model)
		{
			var hardware = _viewModel?.HardwareInfo ?? new HardwareInfoModel();
			return AppStartupPolicy.ShouldUseCpuForPreference(
				_settings?.AccelerationPreference ?? AccelerationPreference.Automatic,
				hardware)
					? AppStartupPolicy.BuildCpuDecision(
						model,
						"Acceleration preference currently keeps transcription on CPU.")
					: _pathDecider.Decide(model, hardware);
		}

		/// <summary>
		/// Prefers the backend the engine reports it actually loaded, and uses the planned backend
		/// only when the engine is not backend-aware or reports an empty id.
		/// </summary>
		private static string ResolveActualBackendId(
			IAsrEngine engine,
			TranscriptionPathDecision decision)
		{
			return engine is IBackendAwareAsrEngine backendAwareEngine &&
				!string.IsNullOrEmpty(backendAwareEngine.ActualBackendId)
				? backendAwareEngine.ActualBackendId!
				: decision.BackendId;
		}

		/// <summary>
		/// Records nothing when the planned backend has no capability id. Otherwise it stores a
		/// failure against the planned backend, with the loaded backend in the context.
		/// </summary>
		private static void RecordBackendActivationMismatch(
			ModelMetadata model,
			TranscriptionPathDecision decision,
			string actualBackendId,
			string message)
		{
			var capabilityId = BackendRuntimePerformanceWatchdog.ToCapabilityId(decision.BackendId);
			if (capabilityId == null)
				return;

			RecordBackendFailure(new BackendFailureRecord
			{
				CapabilityId = capabilityId,
				BackendId = decision.BackendId,
				FailedAt = DateTimeOffset.UtcNow,
				ErrorMessage = message,
				Context = new Dictionary<string, string>
				{
					["modelId"] = model.Id,
					["engineId"] = decision.EngineId,
					["actualBackendId"] = actualBackendId,
					["reason"] = "native_runtime_loaded_different_backend"
				}
			});
		}

		/// <summary>
		/// Copies the caller's config but overrides model id, backend, thread count, acceleration
		/// preference and pending-analysis flag. A watchdog is created only when a performance
		/// context exists. If _services is null, the three delivery services are passed as null.
		/// </summary>
		private DictationSession CreateDictationSession(
			IAsrEngine engine,
			ITranscriptSink sink,
			IOutputRouter outputRouter,
			IInsertionModeProvider insertionModeProvider,
			IMetricsRecorder metricsRecorder,
			IAudioCaptureService audioCaptureService,
			IHistoryService historyService,
			ITelemetryService telemetryService,
			IIncidentLifecycleManager incidentLifecycleManager,
			IPrivacySettings settings,
			AsrSessionConfig sessionConfig,
			ModelMetadata? model,
			string activeBackendId,
			long? engineInitializationMs)
		{
			var runtimeConfig = new AsrSessionConfig
			{
				EngineId = sessionConfig.EngineId,
				ModelName = sessionConfig.ModelName,
				ModelId = model?.Id ?? sessionConfig.ModelId,
				Language = sessionConfig.Language,
				DictionaryLanguageCode = sessionConfig.DictionaryLanguageCode,
				ThreadCount = string.Equals(activeBackendId, "cpu", StringComparison.OrdinalIgnoreCase)
					? CpuInferenceThreadPolicy.GetRecommendedThreadCount()
					: sessionConfig.ThreadCount,
				EnableTimestamps = sessionConfig.EnableTimestamps,
				BackendId = activeBackendId,
				AccelerationPreference = (_settings?.AccelerationPreference ?? AccelerationPreference.Automatic).ToString(),
				AccelerationAnalysisPending = _accelerationAnalysisPending
			};
			var runtimePerformanceContext = CreateRuntimePerformanceContext(model, activeBackendId, engineInitializationMs);
			var destinationContextService = _services?.GetRequiredService<IDestinationContextService>();
			var dictationOutputPreparer = _services?.GetRequiredService<IDictationOutputPreparer>();
			var dictationDeliveryCoordinator = _services?.GetRequiredService<IDictationDeliveryCoordinator>();
			var session = new DictationSession(
				engine,
				sink,
				outputRouter,
				insertionModeProvider,
				metricsRecorder,
				audioCaptureService,
				historyService,
				telemetryService,
				incidentLifecycleManager,
				settings,
				runtimeConfig,
				runtimePerformanceContext == null
					? null
					: new BackendRuntimePerformanceWatchdog(new JsonBackendFailureStore()),
				runtimePerformanceContext,
				_usageSessionRecorder,
				_transcriptTransformationPipeline,
				destinationContextService,
				dictationOutputPreparer,
				dictationDeliveryCoordinator);

			// Subscribes before returning, so every session this method creates reports watchdog
			// results to OnRuntimePerformanceEvaluated.
			session.RuntimePerformanceEvaluated += OnRuntimePerformanceEvaluated;
			return session;
		}

		/// <summary>
		/// Pushes a fresh config into the live session from the current model, backend and
		/// settings. For any backend other than CPU the thread count is set to 0.
		/// </summary>
		private void RefreshActiveSessionAccelerationContext()
		{
			if (_dictationSession == null)
				return;

			var model = _modelManager?.ActiveModel;
			// The loaded engine id wins over the model's declared engine, so the config matches
			// what is actually running.
			var engineId = _loadedEngineId ?? model?.EngineId ?? "unknown";
			_dictationSession.UpdateSessionConfig(new AsrSessionConfig
			{
				EngineId = engineId,
				ModelName = model?.DisplayName ?? model?.Id ?? "Default",
				ModelId = model?.Id,
				Language = ResolveSessionLanguage(model, engineId),
				DictionaryLanguageCode = ResolveDictionaryLanguage(model),
				ThreadCount = string.Equals(_activeBackendId, "cpu", StringComparison.OrdinalIgnoreCase)
					? CpuInferenceThreadPolicy.GetRecommendedThreadCount()
					: 0,
				BackendId = _activeBackendId,
				AccelerationPreference = (_settings?.AccelerationPreference ?? AccelerationPreference.Automatic).ToString(),
				AccelerationAnalysisPending = _accelerationAnalysisPending
			});
		}

		private WasapiCaptureService CreateAudioCaptureService()
		{
			// Verbose capture logging is turned on only when LORSABEX_AUDIO_DEBUG is exactly "1".
			var verboseAudioLogs = string.Equals(
				Environment.GetEnvironmentVariable("LORSABEX_AUDIO_DEBUG"),
				"1",
				StringComparison.Ordinal);
			return new WasapiCaptureService(verboseAudioLogs);
		}

		/// <summary>
		/// Returns null for backends without a capability id, and that null is what leaves a
		/// session without a watchdog. Non-positive limits become null, so for example a
		/// ProcessedRtfFallbackThreshold of 0 sets no limit.
		/// </summary>
		private static BackendRuntimePerformanceContext? CreateRuntimePerformanceContext(
			ModelMetadata? model,
			string activeBackendId,
			long? engineInitializationMs)
		{
			var capabilityId = BackendRuntimePerformanceWatchdog.ToCapabilityId(activeBackendId);
			if (capabilityId == null)
				return null;

			var acceleration = model?.Acceleration;
			// One first-transcription threshold serves as both the first-result and the
			// total-transcription limit.
			var firstThreshold = acceleration?.FirstTranscriptionFallbackThresholdMs;
			return new BackendRuntimePerformanceContext
			{
				CapabilityId = capabilityId,
				BackendId = activeBackendId,
				ModelId = model?.Id,
				TrialActive = true,
				EngineInitializationMs = engineInitializationMs,
				FirstResultThresholdMs = firstThreshold,
				TotalTranscriptionThresholdMs = firstThreshold,
				ProcessedRtfThreshold = acceleration?.ProcessedRtfFallbackThreshold is > 0
					? acceleration.ProcessedRtfFallbackThreshold
					: null,
				ShortProcessedAudioThresholdSeconds = acceleration?.ShortProcessedAudioThresholdSeconds is > 0
					? acceleration.ShortProcessedAudioThresholdSeconds
					: null,
				ShortTranscriptionThresholdMs = acceleration?.ShortTranscriptionFallbackThresholdMs is > 0
					? acceleration.ShortTranscriptionFallbackThresholdMs
					: null
			};
		}

		/// <summary>
		/// Every result goes to telemetry. Only a failed result on an accelerated backend leads on
		/// to logging, a CPU fallback and a refresh of the acceleration view.
		/// </summary>
		private void OnRuntimePerformanceEvaluated(
			object? sender,
			BackendRuntimePerformanceResult result)
		{
			TrackTelemetry(service => service.TrackAccelerationRuntimePerformanceAsync(result));
			if (result.Passed || !BackendRuntimePerformanceWatchdog.IsAcceleratedBackend(result.BackendId))
				return;

			DebugLog.LogDiagnostic(
				"transcription_backend_runtime_performance_failure_recorded",
				$"[App] Runtime watchdog recorded slow backend '{result.BackendId}'. The next acceleration selection will honor the cooldown signal.",
				LogSeverity.Warning,
				LogCategory.System,
				"App",
				"cooldown",
				properties: new Dictionary<string, object>
				{
					["capabilityId"] = result.CapabilityId,
					["backendId"] = result.BackendId,
					["modelId"] = result.ModelId,
					["errorMessage"] = result.ErrorMessage
				});

			// The fallback is started without waiting, so the view refresh below runs right after
			// it starts.
			_ = FallbackToCpuAfterRuntimeFailureAsync(result, CancellationToken.None);

			// The refresh runs only when all cached inventories and the view model exist.
			if (_dashboardViewModel?.AccelerationViewModel is not null &&
				_lastHardwareInventory is not null &&
				_lastRuntimeInventory is not null &&
				_lastCapabilities is not null)
			{
				_dashboardViewModel.AccelerationViewModel.LoadState(
					_lastHardwareInventory,
					_lastRuntimeInventory,
					_lastCapabilities,
					_directMlValidation,
					_activeBackendId);
			}
		}

		/// <summary>
		/// Copies the service into a local so a later null field does not affect the queued work.
		/// The queue is processed after each track, and any exception is logged rather than raised
		/// to the caller.
		/// </summary>
		private void TrackTelemetry(Func<ITelemetryService, Task> track)
		{
			var telemetryService = _telemetryService;
			if (telemetryService == null)
				return;

			_ = Task.Run(async () =>
			{
				try
				{
					await track(telemetryService).ConfigureAwait(false);
					await telemetryService.ProcessQueueAsync().ConfigureAwait(false);
				}
				catch (Exception telemetryError)
				{
					DebugLog.LogDiagnostic(
						"telemetry_track_failed",
						$"[App] Telemetry tracking failed: {telemetryError.GetType().Name}: {telemetryError.Message}",
						LogSeverity.Warning,
						LogCategory.System,
						"App",
						"failure");
				}
			});
		}

		/// <summary>
		/// Ignores stale results: the selected model and the active backend must both still match
		/// the failing result.
		/// </summary>
		private async Task FallbackToCpuAfterRuntimeFailureAsync(
			BackendRuntimePerformanceResult result,
			CancellationToken ct)
		{
			var model = _viewModel?.SelectedModel;
			if (model == null ||
				!string.Equals(model.Id, result.ModelId, StringComparison.OrdinalIgnoreCase) ||
				!string.Equals(_activeBackendId, result.BackendId, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			// The wait comes before the try, so a cancelled wait never releases a semaphore it did
			// not take. Holding the semaphore keeps this swap apart from model switches that use
			// the same semaphore.
			await _modelSwitchSemaphore.WaitAsync(ct).ConfigureAwait(false);
			try
			{
				var currentSession = _dictationSession;
				// Checks again under the lock, since state may have changed while waiting. It also
				// skips when a session is recording or reserved for calibration, so a running
				// dictation is never interrupted.
				if (currentSession == null ||
					currentSession.IsActive ||
					currentSession.IsCalibrationReserved ||
					!string.Equals(_loadedModelId, model.Id, StringComparison.OrdinalIgnoreCase) ||
					!string.Equals(_activeBackendId, result.BackendId, StringComparison.OrdinalIgnoreCase))
				{
					return;
				}

				var modelPath = _modelManager?.GetModelPath(model.Id);
				// A model path can be a file or a directory, and either one is accepted.
				if (string.IsNullOrWhiteSpace(modelPath) ||
					(!File.Exists(modelPath) && !Directory.Exists(modelPath)))
				{
					return;
				}

				var cpuDecision = AppStartupPolicy.BuildCpuDecision(
					model,
					"Runtime watchdog disabled the accelerated backend for reliability.");
				var cpuEngine = CreateEngineFromDecision(cpuDecision, model.Id);
				try
				{
					// A failed initialization disposes the new engine and rethrows, so the outer
					// catch logs it and the old session stays in place.
					await Task.Run(() => cpuEngine.InitializeAsync(modelPath), ct).ConfigureAwait(false);
				}
				catch
				{
					cpuEngine.Dispose();
					throw;
				}

				var oldSession = _dictationSession;
				// The view model serves as both transcript sink and insertion-mode provider, and
				// the backend is fixed to "cpu" with no initialization time.
				var newSession = CreateDictationSession(
					cpuEngine,
					_viewModel,
					_outputRouter,
					_viewModel,
					_metricsRecorder,
					CreateAudioCaptureService(),
					_historyService,
					_telemetryService,
						_incidentLifecycleManager,
						_settings,
						new AsrSessionConfig
						{
							EngineId = cpuEngine.EngineId,
							ModelName = model.DisplayName,
							Language = ResolveSessionLanguage(model, cpuEngine.EngineId),
							DictionaryLanguageCode = ResolveDictionaryLanguage(model)
						},
						model,
						activeBackendId: "cpu",
						engineInitializationMs: null);

				// Attaches the view model to the new session and commits the swap on the UI
				// thread, with the engine, model path and both sessions passed to the commit
				// scope.
				await Dispatcher.InvokeAsync(() =>
				{
					_viewModel.AttachToDictationSession(newSession);
					new CpuFallbackSessionScope
					{
						fallback = new CpuFallbackScope { app = this, model = model, ct = ct },
						cpuEngine = cpuEngine,
						modelPath = modelPath,
						oldSession = oldSession,
						newSession = newSession
					}.CommitSession();
				});

				DebugLog.LogDiagnostic(
					"transcription_backend_fallback",
					$"[App] CPU fallback restored after runtime watchdog failure for backend '{result.BackendId}'.",
					LogSeverity.Warning,
					LogCategory.System,
					"App",
					"fallback");
			}
			catch (Exception fallbackError) when (fallbackError is not OperationCanceledException)
			{
				DebugLog.LogDiagnostic(
					"transcription_backend_runtime_fallback_failed",
					$"[App] Failed to restore CPU fallback after runtime watchdog failure: {fallbackError.GetType().Name}: {fallbackError.Message}",
					LogSeverity.Warning,
					LogCategory.System,
					"App",
					"failure");
			}
			finally
			{
				_modelSwitchSemaphore.Release();
			}
		}

		/// <summary>
		/// Static, so the static mismatch recorder can call it. The store is created under
		/// LocalApplicationData\Lorsabex\BackendFailures, and the write is not awaited.
		/// </summary>
		private static void RecordBackendFailure(BackendFailureRecord failure)
		{
			try
			{
				var failureStore = new JsonBackendFailureStore(
					Path.Combine(
						Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
						"Lorsabex",
						"BackendFailures"));
				// A fault in the write is logged by a continuation on the default scheduler.
				// Exceptions thrown while the store is being created are caught below.
				_ = failureStore.RecordFailureAsync(failure).ContinueWith(task =>
				{
					if (task.Exception == null)
						return;

					var recordError = task.Exception.GetBaseException().Message;
					DebugLog.LogDiagnostic(
						"backend_failure_record_failed",
						$"[App] Failed to record backend failure: {recordError}",
						LogSeverity.Warning,
						LogCategory.System,
						"App",
						"failed",
						properties: new Dictionary<string, object>
						{
							["backendId"] = failure.BackendId,
							["capabilityId"] = failure.CapabilityId,
							["errorMessage"] = recordError
						});
				}, TaskScheduler.Default);
			}
			catch (Exception ex)
			{
				DebugLog.LogDiagnostic(
					"backend_failure_record_failed",
					$"[App] Failed to record backend failure: {ex.Message}",
					LogSeverity.Warning,
					LogCategory.System,
					"App",
					"failed",
					properties: new Dictionary<string, object>
					{
						["backendId"] = failure.BackendId,
						["capabilityId"] = failure.CapabilityId,
						["errorMessage"] = ex.Message
					});
			}
		}

		/// <summary>
		/// The preference defaults to "auto". Only whisper-cpp receives the resolved language;
		/// every other engine gets "auto". For example, preference "de" on sherpa-onnx gives
		/// session language "auto", while the dictionary still uses "de".
		/// </summary>
		private string ResolveSessionLanguage(ModelMetadata? model, string engineId)
		{
			var preferredCode = _settings?.PreferredTranscriptionLanguageCode ?? "auto";
			var resolution = ModelLanguageResolver.Resolve(
				model,
				new TranscriptionLanguagePreference(preferredCode));
			var sessionLanguage = string.Equals(engineId, "whisper-cpp", StringComparison.Ordinal)
				? resolution.EffectiveLanguageCode
				: "auto";
			DebugLog.Log(
				$"[App] Language resolution: model={model?.Id ?? "none"}, engine={engineId}, preferred={resolution.PreferredLanguageCode}, " +
				$"effective={resolution.EffectiveLanguageCode}, sessionLanguage={sessionLanguage}, explicit={resolution.ShouldPassExplicitLanguage}");
			return sessionLanguage;
		}

		/// <summary>
		/// An explicit, normalized preference wins. When the preference is "auto", the model's
		/// effective language is used.
		/// </summary>
		private string ResolveDictionaryLanguage(ModelMetadata? model)
		{
			var preferred = TranscriptionLanguagePreference.Normalize(_settings?.PreferredTranscriptionLanguageCode);
			if (!string.Equals(preferred, "auto", StringComparison.OrdinalIgnoreCase))
				return preferred;

			return ModelLanguageResolver.Resolve(model, TranscriptionLanguagePreference.Auto).EffectiveLanguageCode;
		}

		/// <summary>
		/// Debounces model switches. Each request cancels and disposes the previous debounce and
		/// cancels any acceleration setup in progress. For example, two requests within
		/// ModelSwitchDebounceInterval log the first as superseded, and only the second switches.
		/// </summary>
		private void ScheduleActiveModelSwitch(ModelMetadata model)
		{
			if (model == null)
				return;

			_modelSwitchDebounceCancellation?.Cancel();
			_modelSwitchDebounceCancellation?.Dispose();
			_accelerationInitializationCancellation?.Cancel();

			var cts = new CancellationTokenSource();
			_modelSwitchDebounceCancellation = cts;
			var token = cts.Token;
			// BeginEngineSwitch is paired with EndEngineSwitch in the finally block, which runs
			// whether the switch finishes, is cancelled or fails.
			BeginEngineSwitch();
			DebugLog.Log($"[App] Debounced model switch requested: {model.Id}");

			_ = Task.Run(async () =>
			{
				try
				{
					// Cancelling the delay throws TaskCanceledException, which the
					// OperationCanceledException handler catches.
					await Task.Delay(ModelSwitchDebounceInterval, token);
					await OnActiveModelChangedAsync(model, token);
				}
				catch (OperationCanceledException)
				{
					DebugLog.Log($"[App] Superseded model switch cancelled: {model.Id}");
				}
				finally
				{
					EndEngineSwitch();
				}
			}, token);
		}
	}
}
