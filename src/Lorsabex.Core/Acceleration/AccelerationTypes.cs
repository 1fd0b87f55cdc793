namespace Lorsabex.Core.Acceleration
{
    /// <summary>
    /// Runtime status of an acceleration capability on the current machine.
    /// </summary>
    public enum AccelerationStatus
    {
        /// <summary>Capability is installed, validated, and available for use.</summary>
        Available,
        /// <summary>Capability is present but not yet validated.</summary>
        InstalledButUnvalidated,
        /// <summary>Required app-side component is missing.</summary>
        MissingAppComponent,
        /// <summary>Required driver or system component is missing.</summary>
        MissingDriverComponent,
        /// <summary>Hardware does not support this capability.</summary>
        UnsupportedHardware,
        /// <summary>Disabled by policy (enterprise, low battery, disk pressure, etc.).</summary>
        DisabledByPolicy,
        /// <summary>Validation was attempted but failed.</summary>
        FailedValidation,
        /// <summary>Capability can be tested but is not yet suitable for normal use.</summary>
        EvaluationOnly
    }

    /// <summary>
    /// GPU adapter integration type.
    /// </summary>
    public enum GpuIntegrationKind
    {
        /// <summary>Integration type unknown.</summary>
        Unknown,
        /// <summary>Integrated GPU (shared memory).</summary>
        Integrated,
        /// <summary>Discrete GPU (dedicated VRAM).</summary>
        Discrete
    }

    /// <summary>
    /// User preference for acceleration behavior. This is the primary user-facing
    /// setting; internal strategy selection maps from this preference.
    /// </summary>
    public enum AccelerationPreference
    {
        /// <summary>Let Lorsabex choose the best available backend automatically.</summary>
        Automatic,
        /// <summary>Prefer speed over efficiency. May use higher GPU power.</summary>
        PreferSpeed,
        /// <summary>Prefer power efficiency. May use slightly slower paths.</summary>
        PreferBattery,
        /// <summary>Use CPU only. No GPU acceleration.</summary>
        CpuOnly
    }

    /// <summary>
    /// The first four values mirror AccelerationPreference members; the last two have no preference
    /// counterpart.
    /// </summary>
    public static class AccelerationRequestSources
    {
        public const string Automatic = "automatic";
        public const string PreferSpeed = "preference-prefer-speed";
        public const string CpuOnly = "preference-cpu-only";
        public const string PreferBattery = "preference-prefer-battery";
        public const string ExplicitCapabilityActivation = "explicit-capability-activation";
        /// <summary>
        /// The name and the text differ, so anything matching on text sees
        /// "diagnostics-reconstruction", not "diagnostics".
        /// </summary>
        public const string Diagnostics = "diagnostics-reconstruction";
    }

    /// <summary>
    /// Capability ids are kebab-case and differ from TranscriptionBackendIds. For example,
    /// CudaNvidia is "cuda-nvidia" while TranscriptionBackendIds.Cuda is "cuda".
    /// </summary>
    public static class CapabilityIds
    {
        public const string CpuBaseline = "cpu-baseline";
        public const string OnnxRuntimeCpu = "onnxruntime-cpu";
        public const string CudaNvidia = "cuda-nvidia";
        public const string VulkanCrossVendor = "vulkan-cross-vendor";
        /// <summary>
        /// Compare TranscriptionBackendIds.DirectMl, which is "directml" without the "-onnx"
        /// suffix.
        /// </summary>
        public const string DirectMlOnnx = "directml-onnx";
        public const string IntelOpenVino = "intel-openvino";
        /// <summary>
        /// The value spells "migraphx", which is not the same as the constant name
        /// AmdRocmMigraGraphx.
        /// </summary>
        public const string AmdRocmMigraGraphx = "amd-rocm-migraphx";
        public const string AmdRyzenAiNpu = "amd-ryzen-ai-npu";
        public const string QualcommQnn = "qualcomm-qnn";
    }
}
