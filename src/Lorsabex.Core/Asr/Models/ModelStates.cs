/*
 * Declares model states: acquisition outcomes, installation progress, ONNX compatibility and file
 * location source.
 */
namespace Lorsabex.Core.Asr.Models;

public enum ModelAcquisitionState
{
    Available,
    Missing,
    Downloading,
    BlockedByNetworkPolicy,
    DownloadUnauthorizedOrForbidden,
    HashMismatch,
    CorruptLocalFile,
    UserCanceled,
    UnavailableOffline
}

public enum ModelInstallationState
{
    /// <summary>
    /// NotInstalled is zero, the default value.
    /// </summary>
    NotInstalled,
    Downloading,
    Installing,
    Installed,
    Error
}

public enum ModelOnnxCompatibility
{
    Unknown,
    Native,
    ConversionRequired,
    NotApplicable
}

public enum ModelPathSource
{
    Packaged,
    PerUserCache,
    MachineWide
}
