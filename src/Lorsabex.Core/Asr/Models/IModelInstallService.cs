/*
 * Manages models on disk. A model can be downloaded, or imported from a local file, with optional
 * progress and cancellation. Callers can check whether a model is installed, get its path, list
 * its installed versions, and delete either the other versions or the whole model.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.Core.Asr.Models;

public interface IModelInstallService
{
    Task DownloadModelAsync(
        ModelMetadata model,
        IProgress<double>? progress = null,
        CancellationToken ct = default);

    Task ImportModelAsync(
        ModelMetadata model,
        string sourceFilePath,
        IProgress<double>? progress = null,
        CancellationToken ct = default);

    bool IsModelInstalled(ModelMetadata model);

    string GetInstalledModelPath(ModelMetadata model);

    IReadOnlyList<string> GetInstalledModelVersions(ModelMetadata model);

    void DeleteOtherModelVersions(ModelMetadata model);

    void DeleteModel(ModelMetadata model);
}
