namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Feature switches for the phased rollout of graphics acceleration.
/// </summary>
public sealed record AccelerationFeatureFlags
{
    /// <summary>Shows the acceleration dashboard.</summary>
    public bool EnableAccelerationDashboard { get; init; } = true;

    /// <summary>Enables validation of DirectML-backed execution.</summary>
    public bool EnableDirectMlValidation { get; init; } = true;

    /// <summary>Lets DirectML compete in automatic selection.</summary>
    public bool EnableDirectMlAutomaticSelection { get; init; } = true;

    /// <summary>Lets a request opt in to DirectML.</summary>
    public bool EnableDirectMlOptInSelection { get; init; } = true;

    /// <summary>Enables downloading acceleration components.</summary>
    public bool EnableComponentDownloads { get; init; } = true;

    /// <summary>Enables repairing acceleration components.</summary>
    public bool EnableComponentRepair { get; init; } = true;

    /// <summary>Enables CUDA detection.</summary>
    public bool EnableCudaDetection { get; init; }

    /// <summary>Lets CUDA compete in automatic selection.</summary>
    public bool EnableCudaAutomaticSelection { get; init; }

    /// <summary>Enables Vulkan detection.</summary>
    public bool EnableVulkanDetection { get; init; }

    /// <summary>Lets Vulkan compete in automatic selection.</summary>
    public bool EnableVulkanAutomaticSelection { get; init; }

    /// <summary>Enables adapter selection through the Whisper policy.</summary>
    public bool EnableWhisperPolicyAdapterSelection { get; init; }

    /// <summary>Enables refinement of reviewed speech QA model changes.</summary>
    public bool EnableReviewedSpeechQaModelChangeRefinement { get; init; }

    /// <summary>Enables OpenVINO detection.</summary>
    public bool EnableOpenVinoDetection { get; init; }

    /// <summary>Enables OpenVINO validation.</summary>
    public bool EnableOpenVinoValidation { get; init; }

    /// <summary>Lets the user pick an OpenVINO device manually.</summary>
    public bool EnableOpenVinoManualSelection { get; init; }

    /// <summary>Lets OpenVINO devices compete in automatic selection.</summary>
    public bool EnableOpenVinoAutomaticSelection { get; init; }

    /// <summary>Enables AMD VitisAI detection.</summary>
    public bool EnableAmdVitisAiDetection { get; init; }

    /// <summary>Enables AMD VitisAI validation.</summary>
    public bool EnableAmdVitisAiValidation { get; init; }

    /// <summary>Lets the user pick AMD VitisAI hardware manually.</summary>
    public bool EnableAmdVitisAiManualSelection { get; init; }

    /// <summary>Lets AMD VitisAI devices compete in automatic selection.</summary>
    public bool EnableAmdVitisAiAutomaticSelection { get; init; }

    /// <summary>Enables AMD MIGraphX detection.</summary>
    public bool EnableAmdMigraphXDetection { get; init; }

    /// <summary>Enables AMD MIGraphX validation.</summary>
    public bool EnableAmdMigraphXValidation { get; init; }

    /// <summary>Lets the user pick AMD MIGraphX hardware manually.</summary>
    public bool EnableAmdMigraphXManualSelection { get; init; }

    /// <summary>Lets AMD MIGraphX devices compete in automatic selection.</summary>
    public bool EnableAmdMigraphXAutomaticSelection { get; init; }

    /// <summary>Enables Qualcomm QNN detection.</summary>
    public bool EnableQualcommQnnDetection { get; init; }

    /// <summary>Enables Qualcomm QNN validation.</summary>
    public bool EnableQualcommQnnValidation { get; init; }

    /// <summary>Lets the user pick Qualcomm QNN hardware manually.</summary>
    public bool EnableQualcommQnnManualSelection { get; init; }

    /// <summary>Lets Qualcomm QNN devices compete in automatic selection.</summary>
    public bool EnableQualcommQnnAutomaticSelection { get; init; }

    /// <summary>Enables remotely supplied acceleration policy.</summary>
    public bool EnableRemoteAccelerationPolicy { get; init; }
}
