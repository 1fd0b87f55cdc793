/*
 * Contract for a calibration recording session that runs over a list of capture prompts.
 * BeginCalibrationAsync starts the session, and Pause, Resume and CancelCalibration steer it.
 * Results come back only through events: the audio level as a float, status changes, each
 * completed sample, boundary diagnostics per sample and per session, and error text. IsRecording
 * and the Active properties report the current engine, model, model name and language. The
 * coordinator is IDisposable.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core.Asr;
using Lorsabex.Core.Dictation;
using Lorsabex.Platform.Windows;

namespace Lorsabex.App.Windows.Services;

public interface IDictionaryCalibrationCoordinator : IDisposable
{
    bool IsRecording { get; }
    string ActiveEngineId { get; }
    string ActiveModelId { get; }
    string ActiveModelName { get; }
    string ActiveLanguage { get; }
    event EventHandler<float> AudioLevelChanged;
    event EventHandler<CalibrationCaptureStatus> StateChanged;
    event EventHandler<CalibrationAudioSample> SampleCompleted;
    event EventHandler<CalibrationBoundarySampleDiagnostics> BoundarySampleDiagnosticsCompleted;
    event EventHandler<CalibrationBoundarySessionDiagnostics> BoundarySessionDiagnosticsCompleted;
    event EventHandler<string> ErrorOccurred;
    Task BeginCalibrationAsync(IReadOnlyList<CalibrationCapturePrompt> prompts, CancellationToken cancellationToken = default);
    void Pause();
    void Resume();
    void CancelCalibration();
}
