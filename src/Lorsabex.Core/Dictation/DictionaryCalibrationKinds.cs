namespace Lorsabex.Core.Dictation;

/// <summary>Lifecycle state of a dictionary voice-calibration capture.</summary>
public enum CalibrationCaptureState
{
    /// <summary>
    /// Values are explicit, so reordering members keeps their numbers. Idle is 0 and so is the
    /// default state.
    /// </summary>
    Idle = 0,
    ListeningForSpeech = 1,
    SpeechActive = 2,
    PossibleEndOfSpeech = 3,
    SampleFinalizing = 4,
    Transcribing = 5,
    SampleAccepted = 6,
    SampleRejected = 7,
    Paused = 8,
    Cancelled = 9,
    CalibrationComplete = 10,
    Error = 11
}

/// <summary>Reason a calibration sample was not accepted.</summary>
public enum CalibrationSampleRejectionReason
{
    /// <summary>
    /// None is 0, so a reason that is never set reads as None rather than as a rejection.
    /// </summary>
    None = 0,
    NoSpeechDetected = 1,
    SpeechTooShort = 2,
    MaximumDurationExceeded = 3,
    EmptyTranscript = 4,
    AsrFailure = 5,
    MicrophoneFailure = 6,
    InvalidSample = 7
}

/// <summary>Whether a calibration sample is spoken alone or within a sentence.</summary>
public enum DictionaryCalibrationSampleKind
{
    Isolated = 0,
    Context = 1
}
