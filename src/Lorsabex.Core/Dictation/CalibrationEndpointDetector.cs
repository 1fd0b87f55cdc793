/*
 * Decides where a single calibration utterance starts and ends in a stream of 16-bit PCM chunks,
 * using a state machine driven by repeated Process calls after StartListening. While listening, it
 * keeps a rolling pre-roll window and learns a noise floor from quiet chunks. A long enough run of
 * loud chunks confirms speech and seeds the utterance with the pre-roll. During capture every
 * chunk is kept, and trailing silence or excess length ends the sample, which Complete either
 * returns as a copied buffer or rejects with a reason.
 */
namespace Lorsabex.Core.Dictation;

public sealed class CalibrationEndpointDetector
{
    private readonly CalibrationCaptureConfiguration _configuration;
    private readonly Queue<short> _preRoll = new();
    private readonly List<short> _utterance = [];
    private int _waitingSamples;
    private int _activationSamples;
    private int _activeSpeechSamples;
    private int _trailingSilenceSamples;
    private float _noiseFloor = float.NaN;
    private float _activeThreshold;

    public CalibrationEndpointDetector(CalibrationCaptureConfiguration? configuration = null)
    {
        _configuration = configuration ?? new();
        // Validation runs once here, so Process relies on the configured durations and thresholds
        // as they stand from then on.
        _configuration.Validate();
    }

    public CalibrationCaptureState State { get; private set; }
    public void StartListening() { ClearBuffers(); State = CalibrationCaptureState.ListeningForSpeech; }
    public void Cancel() { ClearBuffers(); State = CalibrationCaptureState.Cancelled; }
    /// <summary>
    /// Only the three capturing states can be paused, and any other state is left unchanged;
    /// pausing keeps the buffers, but resuming discards them.
    /// </summary>
    public void Pause() { if (State is CalibrationCaptureState.ListeningForSpeech or CalibrationCaptureState.SpeechActive or CalibrationCaptureState.PossibleEndOfSpeech) State = CalibrationCaptureState.Paused; }
    /// <summary>
    /// Resuming starts a fresh attempt through StartListening, so a partial utterance and the
    /// learned noise floor are dropped rather than continued.
    /// </summary>
    public void ResumeListening()
    {
        if (State != CalibrationCaptureState.Paused)
            throw new InvalidOperationException("Endpoint detection is not paused.");

        StartListening();
    }

    public CalibrationEndpointResult Process(ReadOnlySpan<short> pcm)
    {
        if (State is CalibrationCaptureState.Idle or CalibrationCaptureState.Cancelled)
            throw new InvalidOperationException("Endpoint detection is not listening.");
        // An empty chunk changes nothing and reports level 0, which also keeps CalculateLevel from
        // dividing by zero.
        if (pcm.IsEmpty) return new(State, null, CalibrationSampleRejectionReason.None, null, 0);
        float level = CalculateLevel(pcm);
        // The start threshold rises with the learned floor: with a floor of 0.01 and a multiplier
        // of 3 it is the larger of the configured start and 0.03. Before any quiet chunk the floor
        // is NaN and counts as 0.
        float start = Math.Max(_configuration.SpeechStartActivationThreshold, float.IsNaN(_noiseFloor) ? 0 : _noiseFloor * _configuration.NoiseFloorMultiplier);
        // Once speech is active, the threshold is the latched start threshold scaled by
        // SpeechEndThresholdRatio, which gives hysteresis between entering and leaving speech.
        float activeThreshold = State == CalibrationCaptureState.ListeningForSpeech
            ? start
            : Math.Max(_configuration.SpeechStartActivationThreshold * _configuration.SpeechEndThresholdRatio, _activeThreshold * _configuration.SpeechEndThresholdRatio);
        bool active = level >= activeThreshold;
        if (State == CalibrationCaptureState.ListeningForSpeech)
        {
            _waitingSamples += pcm.Length;
            AppendPreRoll(pcm);
            // Only inactive chunks feed the floor, so speech does not raise it; the first quiet
            // chunk seeds it, and later ones move it by the smoothing factor.
            if (!active) _noiseFloor = float.IsNaN(_noiseFloor) ? level : _noiseFloor + ((level - _noiseFloor) * _configuration.NoiseFloorSmoothingFactor);
            // Any quiet chunk resets the count, so confirmation needs consecutive active samples.
            _activationSamples = active ? _activationSamples + pcm.Length : 0;
            if (_activationSamples >= _configuration.Samples(_configuration.SpeechStartConfirmationDuration))
            {
                // The pre-roll already holds the confirming chunks, so the utterance begins with
                // the lead-in audio before them.
                _utterance.AddRange(_preRoll);
                _activeSpeechSamples = _activationSamples;
                _preRoll.Clear();
                // The start threshold is latched here, and the floor is not updated during
                // capture, so the release threshold stays fixed for the whole utterance.
                _activeThreshold = start;
                State = CalibrationCaptureState.SpeechActive;
                return new(State, null, CalibrationSampleRejectionReason.None, null, level);
            }

            // Confirmation is tested first, so a chunk that both confirms speech and reaches the
            // wait limit starts capture instead of rejecting.
            if (_waitingSamples >= _configuration.Samples(_configuration.MaximumWaitingForSpeechDuration))
            {
                ClearBuffers();
                State = CalibrationCaptureState.SampleRejected;
                return new(State, null, CalibrationSampleRejectionReason.NoSpeechDetected, null, level);
            }
            return new(State, null, CalibrationSampleRejectionReason.None, null, level);
        }
        // Paused, rejected and finalizing states ignore the chunk apart from reporting its level.
        if (State is not CalibrationCaptureState.SpeechActive and not CalibrationCaptureState.PossibleEndOfSpeech) return new(State, null, CalibrationSampleRejectionReason.None, null, level);
        _utterance.AddRange(pcm);
        if (active)
        {
            _activeSpeechSamples += pcm.Length;
            _trailingSilenceSamples = 0;
            State = CalibrationCaptureState.SpeechActive;
        }
        else { _trailingSilenceSamples += pcm.Length; State = CalibrationCaptureState.PossibleEndOfSpeech; }
        // The length limit is checked before end of speech, so an utterance that hits both is
        // rejected as too long.
        if (_utterance.Count >= _configuration.Samples(_configuration.MaximumUtteranceDuration))
            return Complete(CalibrationSampleRejectionReason.MaximumDurationExceeded, level);
        if (_trailingSilenceSamples >= _configuration.Samples(_configuration.EndOfSpeechSilenceDuration))
            return Complete(_activeSpeechSamples < _configuration.Samples(_configuration.MinimumSpeechActiveDuration) || _utterance.Count < _configuration.Samples(_configuration.MinimumUsableCapturedAudioDuration)
                ? CalibrationSampleRejectionReason.SpeechTooShort : CalibrationSampleRejectionReason.None, level);
        return new(State, null, CalibrationSampleRejectionReason.None, null, level);
    }

    private CalibrationEndpointResult Complete(CalibrationSampleRejectionReason reason, float level)
    {
        // The PCM is copied only for an accepted sample, and the copy is made before ClearBuffers
        // empties the list.
        short[]? pcm = reason == CalibrationSampleRejectionReason.None ? [.. _utterance] : null;
        // Only active samples are counted; for example, 24000 of them at a 16000 rate give 1.5
        // seconds. This must be read before the counters are zeroed.
        TimeSpan speech = TimeSpan.FromSeconds((double)_activeSpeechSamples / _configuration.SampleRate);
        ClearBuffers();
        State = reason == CalibrationSampleRejectionReason.None ? CalibrationCaptureState.SampleFinalizing : CalibrationCaptureState.SampleRejected;
        return new(State, pcm, reason, speech, level);
    }

    private void AppendPreRoll(ReadOnlySpan<short> pcm)
    {
        // Trimming after each sample keeps only the newest samples, so a chunk longer than the
        // window leaves just its tail.
        int max = _configuration.Samples(_configuration.PreRollDuration);
        foreach (short sample in pcm)
        {
            _preRoll.Enqueue(sample);
            while (_preRoll.Count > max) _preRoll.Dequeue();
        }
    }

    /// <summary>
    /// Computes RMS with samples scaled to about -1..1, so a chunk of constant ±16384 gives 0.5;
    /// the caller guarantees the span is not empty.
    /// </summary>
    private static float CalculateLevel(ReadOnlySpan<short> pcm)
    {
        double sum = 0;
        foreach (short sample in pcm) { double n = sample / 32768d; sum += n * n; }
        return (float)Math.Sqrt(sum / pcm.Length);
    }

    /// <summary>
    /// Resetting the floor to NaN makes each attempt relearn the background noise.
    /// </summary>
    private void ClearBuffers() { _preRoll.Clear(); _utterance.Clear(); _waitingSamples = _activationSamples = _activeSpeechSamples = _trailingSilenceSamples = 0; _noiseFloor = float.NaN; _activeThreshold = _configuration.SpeechStartActivationThreshold; }
}
