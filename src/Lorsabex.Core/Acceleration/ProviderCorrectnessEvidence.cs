using System.Security.Cryptography;
using Lorsabex.Core.Asr.Models;

namespace Lorsabex.Core.Acceleration;

/// <summary>Namespaced evidence values; a kind never implies readiness for another corpus.</summary>
public static class ProviderCorrectnessEvidenceKinds
{
    /// <summary>
    /// Compare kinds exactly: NonSpeechSmoke evidence must not count as ReviewedSpeechCorpus
    /// evidence.
    /// </summary>
    public const string NonSpeechSmoke = "non-speech-smoke";
    public const string ReviewedSpeechCorpus = "reviewed-speech-corpus";
}

public enum ModelProviderFitState
{
    Supported,
    SupportedWithWarning,
    Blocked
}
