/*
 * Describes where a model's files come from, and records which location a model path was resolved
 * from. From copies the id, engine and version out of the metadata and serializes the resolution's
 * source into text. ModelRuntimeResolution pairs that context with the resolution it came from.
 */
using System;
using System.Text.Json.Serialization;

namespace Lorsabex.Core.Asr.Models;

public record ModelFileSource
{
    public string PackagedPath { get; init; }
    public string Url { get; init; }
    public string MetadataUrl { get; init; }
    public string LicenseUrl { get; init; }
    public string NoticeUrl { get; init; }
    public string SourceUrl { get; init; }
    public string SourceRepository { get; init; }
    public string License { get; init; }
    public string Sha256 { get; init; }
    public bool IsArchive { get; init; }
    /// <summary>
    /// Only this property has a default; every other string here stays null unless an initializer
    /// sets it.
    /// </summary>
    public string ArchiveFormat { get; init; } = "zip";
}

public sealed record ModelPathResolution(string Path, ModelPathSource Source);

public sealed record ModelRuntimeSourceContext
{
    public required string ModelId { get; init; }
    public required string EngineId { get; init; }
    public required string ModelVersion { get; init; }
    public required string ModelSource { get; init; }

    public static ModelRuntimeSourceContext From(
        ModelMetadata model,
        ModelPathResolution resolution)
    {
        // Both arguments are dereferenced below, so a null argument fails here with
        // ArgumentNullException instead of later.
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(resolution);
        return new ModelRuntimeSourceContext
        {
            ModelId = model.Id,
            EngineId = model.EngineId,
            ModelVersion = model.Version,
            ModelSource = ModelPathSourceSerialization.Serialize(resolution.Source),
        };
    }
}

public sealed record ModelRuntimeResolution(
    ModelPathResolution Resolution,
    ModelRuntimeSourceContext Context)
{
    public string Path => Resolution.Path;
}

public static class ModelPathSourceSerialization
{
    public const string Unavailable = "unavailable";

    /// <summary>
    /// Any value without a named arm, including an undefined cast such as (ModelPathSource)99,
    /// serializes as "unavailable".
    /// </summary>
    public static string Serialize(ModelPathSource source) => source switch
    {
        ModelPathSource.Packaged => "packaged",
        ModelPathSource.PerUserCache => "per-user-cache",
        ModelPathSource.MachineWide => "machine-wide",
        _ => Unavailable,
    };
}
