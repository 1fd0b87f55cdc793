namespace Lorsabex.Core.Usage;

/// <summary>Required availability state for distribution and efficiency metrics.</summary>
public enum UsageDistributionAvailability
{
    /// <summary>
    /// Exact is 0, so an unset availability claims exactness; Estimated and Unavailable must be set
    /// explicitly.
    /// </summary>
    Exact = 0,
    Estimated,
    Unavailable
}

/// <summary>Coarse elapsed-duration bucket; never a recording-content classification.</summary>
public enum SessionDurationCategory
{
    Short = 0,
    Medium,
    Long
}

/// <summary>Qualitative failure family without raw provider/device/path detail.</summary>
public enum UsageFailureCategory
{
    /// <summary>
    /// MicrophonePermission is 0 and so is the default category, while Unknown comes last instead
    /// of first.
    /// </summary>
    MicrophonePermission = 0,
    MicrophoneUnavailable,
    CaptureFailed,
    ConcurrentAudioSession,
    ModelUnavailable,
    ModelInitialization,
    Transcription,
    Insertion,
    PolicyBlocked,
    ResourceExhausted,
    Timeout,
    Unknown
}
