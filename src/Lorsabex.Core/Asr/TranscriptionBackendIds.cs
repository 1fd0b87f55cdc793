/*
 * Short backend id strings for transcription engines. They form a separate vocabulary from
 * CapabilityIds: for example, Cuda is "cuda" here, while the matching capability id is
 * "cuda-nvidia".
 */
namespace Lorsabex.Core.Asr;

public static class TranscriptionBackendIds
{
    public const string Cpu = "cpu";
    public const string Cuda = "cuda";
    public const string Vulkan = "vulkan";
    public const string DirectMl = "directml";
    public const string IntelOpenVino = "openvino";
    public const string AmdNative = "amd-native";
    public const string AmdNpu = "amd-npu";
    public const string QualcommQnn = "qnn";
}
