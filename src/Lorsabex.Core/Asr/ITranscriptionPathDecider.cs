using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Hardware;

namespace Lorsabex.Core.Asr;

/// <summary>
/// Decides the user-facing execution classification of an engine from the engine's
/// own declared capability flags — not by matching engine name strings. This is the
/// single authority consulted before choosing an execution baseline default, so a
/// new ASR engine whose flags correctly declare it offline is treated as LocalFirst
/// without editing any string matcher.
///
/// Deliberately free of hardware dependency today: the signature takes the parameter
/// the domain rule needs, not a wider context, so the contract does not churn when
/// hardware-aware deciders later adjust the result.
/// </summary>
public interface ITranscriptionPathDecider
{
    /// <param name="model">The selected model, whose EngineId names the ASR engine to inspect.</param>
    /// <param name="hardware">
    /// Accepted for future hardware-aware implementations; not consulted by the
    /// capability-flag-only rule today.
    /// </param>
    TranscriptionPathDecision Decide(ModelMetadata model, HardwareInfo hardware);
}
