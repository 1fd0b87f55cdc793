namespace Lorsabex.Core.Asr;

/// <summary>What the Gemma runner reports about itself once started.</summary>
public sealed record GemmaRunnerRuntimeInfo(
    string BackendId,
    string Architecture,
    string Quantization,
    string RuntimeVersion);

/// <summary>One utterance of 16 kHz mono PCM for the Gemma runner.</summary>
public sealed record GemmaTranscriptionRequest(
    ReadOnlyMemory<short> Pcm,
    int SampleRate,
    string? Language);

public sealed record GemmaTranscriptionResponse(
    string Text,
    TimeSpan ProcessingDuration);
