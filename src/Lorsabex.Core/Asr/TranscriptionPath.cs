namespace Lorsabex.Core.Asr;

public enum TranscriptionExecutionClassification
{
    LocalFirst,
    RemoteFirst,
    /// <summary>
    /// Executes through a local program/runtime but may depend on a configured
    /// remote or self-hosted endpoint. This can be private or offline-capable when
    /// validated, but it is not itself Lorsabex's local-first guarantee.
    /// </summary>
    RuntimeDependent,
    /// <summary>
    /// A user/organization relay accepts dictation, converts it locally, and then
    /// sends text across the network. It is distinct from both local-first and a
    /// provider-hosted remote ASR baseline.
    /// </summary>
    UserControlledRelayFirst
}
