namespace Lorsabex.Core.Dictation;

/// <summary>The transcript observed for a plain or padded corpus variant.</summary>
public sealed record CalibrationBoundaryTranscript(string ProfileId, string Transcript);
