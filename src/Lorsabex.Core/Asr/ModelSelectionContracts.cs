/*
 * Records for automatic ASR model selection: settings for mode, priority and download policy; a
 * request bundling candidate models, hardware info and filters; and a per-model score with its
 * reasons.
 */
using System;
using System.Collections.Generic;
using Lorsabex.Core.Asr.Models;
using Lorsabex.Core.Hardware;

namespace Lorsabex.Core.Asr;

public sealed record AutoModelSelectionSettings
{
    public ModelSelectionMode Mode { get; init; }

    public AutoModelPriority Priority { get; init; }

    public ModelDownloadPolicy DownloadPolicy { get; init; }
}

public sealed record ModelSelectionRequest
{
    public required IReadOnlyList<ModelMetadata> Models { get; init; }

    public required HardwareInfo Hardware { get; init; }

    public required AutoModelSelectionSettings Settings { get; init; }

    /// <summary>
    /// Defaults to "auto" when not set, but may still be set to null explicitly.
    /// </summary>
    public string? PreferredLanguageCode { get; init; } = "auto";

    public Func<ModelMetadata, bool>? IsModelInstalled { get; init; }

    /// <summary>
    /// The default empty set matches ids ignoring case; a caller-supplied set keeps its own
    /// comparer.
    /// </summary>
    public IReadOnlySet<string> ExcludedModelIds { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}

public sealed record ModelCandidateScore
{
    public required string ModelId { get; init; }

    public required double Score { get; init; }

    public required IReadOnlyList<string> Reasons { get; init; }
}
