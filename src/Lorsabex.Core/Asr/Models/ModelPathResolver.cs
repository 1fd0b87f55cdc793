/*
 * Decides where a model's files are found. It tries the app's packaged copy first, then the
 * per-user install, then a validated machine-wide install, and tags the result with its source. A
 * candidate counts only if it names an existing file or folder, and null means none of the three
 * was found.
 */
using System.IO;

namespace Lorsabex.Core.Asr.Models;

public sealed class ModelPathResolver : IModelPathResolver
{
    private readonly IModelInstallService _installService;
    private readonly IMachineWideModelProbe _machineWideModelProbe;

    public ModelPathResolver(IModelInstallService installService, IMachineWideModelProbe? machineWideModelProbe = null)
    {
        _installService = installService ?? throw new ArgumentNullException(nameof(installService));
        // Without an injected probe, a default probe over the standard shared models folder is
        // used.
        _machineWideModelProbe = machineWideModelProbe ?? new MachineWideModelProbe();
    }

    public ModelPathResolution? Resolve(ModelMetadata model)
    {
        ArgumentNullException.ThrowIfNull(model);

        var packagedPath = GetPackagedPath(model);
        if (PathExists(packagedPath))
        {
            return new ModelPathResolution(packagedPath, ModelPathSource.Packaged);
        }

        var perUserPath = _installService.GetInstalledModelPath(model);
        if (PathExists(perUserPath))
        {
            return new ModelPathResolution(perUserPath, ModelPathSource.PerUserCache);
        }

        // Only reached when neither earlier location exists, so the costlier machine-wide
        // validation is skipped whenever a packaged or per-user copy is present.
        var machineWidePath = _machineWideModelProbe.GetValidatedModelPath(model);
        if (!PathExists(machineWidePath))
        {
            return null;
        }

        return new ModelPathResolution(machineWidePath!, ModelPathSource.MachineWide);
    }

    private static string? GetPackagedPath(ModelMetadata model)
    {
        if (string.IsNullOrWhiteSpace(model.File.PackagedPath))
        {
            return null;
        }

        // A relative PackagedPath is resolved against the application base directory.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, model.File.PackagedPath);
    }

    private static bool PathExists(string? path)
    {
        return !string.IsNullOrWhiteSpace(path) &&
            (File.Exists(path) || Directory.Exists(path));
    }
}
