/*
 * Takes a one-shot inventory of native acceleration runtimes on Windows, mostly by checking which
 * files exist in a set of directories and reading their file versions. GetInventory builds the
 * directory lists, using the constructor overrides when given and WindowsRuntimeComponentPaths
 * otherwise, and derives an ordered, de-duplicated search list. It then probes for DirectML, ONNX
 * Runtime, Vulkan, CUDA libraries and vendor provider DLLs. Apart from a registry read for the
 * build number, the only deeper check is the default probe, which loads onnxruntime.dll to look
 * for the DirectML export. Results are logged and returned as a RuntimeInventory.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Diagnostics;
using System.Runtime.InteropServices;

namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>
/// Evidence-based runtime component inventory for acceleration providers.
///
/// Components are only set to true when their presence has been verified by deterministic
/// runtime evidence (file existence). For DirectML, ONNX Runtime is additionally loaded to
/// confirm that it exports the DirectML provider factory.</summary>
public sealed class WindowsRuntimeInventoryService : IRuntimeInventoryService
{
    /// <summary>
    /// This is the threshold the registry build number is compared against; a failed read yields 0,
    /// which counts as older.
    /// </summary>
    private const int Win10v1903Build = 18362;

    /// <summary>
    /// These are optional overrides captured by the second constructor. Each null field makes
    /// GetInventory fall back to the live machine value for that input.
    /// </summary>
    private readonly IReadOnlyList<string>? _appPrivateRuntimeDirectories;
    private readonly IReadOnlyList<string>? _bundledRuntimeDirectories;
    private readonly IReadOnlyList<string>? _searchDirectories;
    private readonly string? _systemDirectory;
    private readonly Func<int>? _windowsBuildNumberProvider;
    private readonly Func<string, bool>? _onnxRuntimeDirectMlFactoryProbe;

    /// <summary>
    /// Leaves every override null, so all inputs come from the running machine.
    /// </summary>
    public WindowsRuntimeInventoryService()
    {
    }

    public WindowsRuntimeInventoryService(
        IEnumerable<string>? appPrivateRuntimeDirectories = null,
        IEnumerable<string>? bundledRuntimeDirectories = null,
        IEnumerable<string>? searchDirectories = null,
        string? systemDirectory = null,
        Func<int>? windowsBuildNumberProvider = null,
        Func<string, bool>? onnxRuntimeDirectMlFactoryProbe = null)
    {
        // Sequences are copied to lists here, so a lazy caller sequence is enumerated once, at
        // construction.
        _appPrivateRuntimeDirectories = appPrivateRuntimeDirectories?.ToList();
        _bundledRuntimeDirectories = bundledRuntimeDirectories?.ToList();
        _searchDirectories = searchDirectories?.ToList();
        _systemDirectory = systemDirectory;
        _windowsBuildNumberProvider = windowsBuildNumberProvider;
        _onnxRuntimeDirectMlFactoryProbe = onnxRuntimeDirectMlFactoryProbe;
    }

    public RuntimeInventory GetInventory()
    {
        DebugLog.Log("[RuntimeInventory] Starting runtime inventory.");

        // The reported version comes from Environment.OSVersion, but the 1903 check uses the
        // registry build number instead.
        var version = Environment.OSVersion.Version;
        var buildProvider = _windowsBuildNumberProvider ?? GetWindowsBuildNumber;
        var currentBuild = buildProvider();
        var isWin10v1903OrNewer = currentBuild >= Win10v1903Build;

        var systemDir = _systemDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.System);
        var appPrivateRuntimeDirs = _appPrivateRuntimeDirectories?.ToList()
            ?? WindowsRuntimeComponentPaths.EnumerateAppPrivateRuntimeDirectories().ToList();
        var bundledRuntimeDirs = _bundledRuntimeDirectories?.ToList()
            ?? WindowsRuntimeComponentPaths.EnumerateBundledRuntimeDirectories().ToList();

        // The base directory always comes first. Distinct drops case-insensitive repeats and keeps
        // each path at its first position, so a path listed both as app-private and bundled is
        // searched where it first appears.
        var runtimeDirs = new[]
        {
            AppDomain.CurrentDomain.BaseDirectory
        }
        .Concat(appPrivateRuntimeDirs)
        .Concat(bundledRuntimeDirs)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

        // An injected list replaces the whole derived search list, including the system directory
        // and PATH.
        var searchDirectories = _searchDirectories?.ToList() ??
            EnumerateSearchDirectories(runtimeDirs, systemDir).ToList();

        // 1. Redistributable DirectML
        var systemDirectMlPath = Path.Combine(systemDir, "DirectML.dll");
        // DirectML is looked for only in the app-private and bundled lists, not in the PATH-based
        // search list, so a copy elsewhere on PATH does not count.
        var appPrivateDirectMlPath = FindFileInDirectories(appPrivateRuntimeDirs, "DirectML.dll");
        var bundledDirectMlPath = FindFileInDirectories(bundledRuntimeDirs, "DirectML.dll");
        var systemDirectMlPresent = File.Exists(systemDirectMlPath);
        var appPrivateDirectMlPresent = appPrivateDirectMlPath != null;
        var bundledDirectMlPresent = bundledDirectMlPath != null;
        // For the version, a system copy wins over an app-private copy, which wins over a bundled
        // one. With none found, the path is null and so is the version.
        var directMlPath = systemDirectMlPresent ? systemDirectMlPath :
            (appPrivateDirectMlPath ?? bundledDirectMlPath);
        var directMlVersion = TryGetFileVersion(directMlPath);

        var onnxRuntimePath = FindFileInSearchPath(searchDirectories, "onnxruntime.dll");
        var onnxRuntimeVersion = TryGetFileVersion(onnxRuntimePath);
        // The probe runs only when onnxruntime.dll was found; the && short-circuit keeps a null
        // path out of it.
        var onnxRuntimeDirectMlPackagePresent = onnxRuntimePath is not null &&
            (_onnxRuntimeDirectMlFactoryProbe ?? HasDirectMlProviderFactory)(onnxRuntimePath);
        // The reason is null on success; otherwise it tells a missing DLL apart from one that
        // lacks the DirectML export.
        var onnxRuntimeDirectMlProviderFailureReason = onnxRuntimeDirectMlPackagePresent
            ? null
            : onnxRuntimePath is null
                ? "ONNX Runtime is missing from the application package."
                : "The installed ONNX Runtime does not expose the DirectML provider factory; its native runtime is missing or incompatible.";

        // 2. System Vulkan
        var systemVulkanPresent = File.Exists(Path.Combine(systemDir, "vulkan-1.dll"));

        // 3. CUDA/cuBLAS — application-private installed first, bundled second.
        var appPrivateCudaPaths = appPrivateRuntimeDirs
            .Where(dir => string.Equals(Path.GetFileName(dir), "cuda", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // For both lists, only directories whose final name is cuda (in any case) count as CUDA
        // packs. For example, the win-x64\cuda folder qualifies, but the bundled win-x64 root does
        // not.
        var bundledCudaPaths = bundledRuntimeDirs
            .Where(dir => string.Equals(Path.GetFileName(dir), "cuda", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // nvcuda.dll is checked only in the system directory; it is reported on its own and does
        // not feed CudaSource.
        var nvCudaPath = Path.Combine(systemDir, "nvcuda.dll");
        var nvCudaPresent = File.Exists(nvCudaPath);
        var appPrivateCudaPresent = HasCudaPackLibraries(appPrivateCudaPaths);
        var bundledCudaPresent = HasCudaPackLibraries(bundledCudaPaths);

        // These searches span the whole search list, and the first directory with a match wins.
        // Within one directory, wildcard matches are sorted ordinally, ignoring case, so
        // cudart64_110.dll is picked before cudart64_12.dll.
        var cudartPath = FindFileInSearchPath(searchDirectories, "cudart64_*.dll");
        var cublasPath = FindFileInSearchPath(searchDirectories, "cublas64_*.dll");
        var cublasLtPath = FindFileInSearchPath(searchDirectories, "cublasLt64_*.dll");
        var cudartPresent = cudartPath != null;
        var cublasPresent = cublasPath != null;
        var cublasLtPresent = cublasLtPath != null;
        // CudaSource summarizes where a complete library set was found; BuildCudaSource holds the
        // precedence.
        var cudaSource = BuildCudaSource(appPrivateCudaPresent, bundledCudaPresent, cudartPresent, cublasPresent, cublasLtPresent);

        // 4. Provider DLLs. Generic Intel/AMD/Qualcomm hardware is not evidence of an
        // installed or validated vendor provider.
        var openVinoProviderPath = FindFileInSearchPath(searchDirectories, "onnxruntime_providers_openvino.dll");
        // Names are tried in the listed order, so openvino.dll in any search directory wins over a
        // plugin DLL in an earlier directory.
        var openVinoRuntimePath = FindFirstFileInSearchPath(searchDirectories,
            "openvino.dll", "openvino_c.dll", "openvino_intel_gpu_plugin.dll", "openvino_intel_npu_plugin.dll");

        var vitisAiProviderPath = FindFileInSearchPath(searchDirectories, "onnxruntime_providers_vitisai.dll");
        var migraphXProviderPath = FindFileInSearchPath(searchDirectories, "onnxruntime_providers_migraphx.dll");
        var rocmRuntimePath = FindFirstFileInSearchPath(searchDirectories,
            "migraphx.dll", "hiprtc*.dll", "amdhip64*.dll");

        var qnnProviderPath = FindFileInSearchPath(searchDirectories, "onnxruntime_providers_qnn.dll");
        var qnnRuntimePath = FindFirstFileInSearchPath(searchDirectories,
            "QnnHtp.dll", "QnnCpu.dll", "QnnSystem.dll");

        // Versions are read only for found paths; TryGetFileVersion turns a null path into a null
        // version.
        var inventory = new RuntimeInventory
        {
            // OS
            WindowsVersion = version,
            IsWindows10v1903OrNewer = isWin10v1903OrNewer,

            // DirectML
            SystemDirectMlPresent = systemDirectMlPresent,
            AppPrivateDirectMlPresent = appPrivateDirectMlPresent,
            BundledDirectMlPresent = bundledDirectMlPresent,
            DirectMlVersion = directMlVersion,
            OnnxRuntimeDirectMlPackagePresent = onnxRuntimeDirectMlPackagePresent,
            OnnxRuntimeDirectMlProviderFailureReason = onnxRuntimeDirectMlProviderFailureReason,
            OnnxRuntimeVersion = onnxRuntimeVersion,

            // Vulkan
            SystemVulkanPresent = systemVulkanPresent,

            // CUDA/cuBLAS
            NvCudaPresent = nvCudaPresent,
            AppPrivateCudaPresent = appPrivateCudaPresent,
            BundledCudaPresent = bundledCudaPresent,
            CudartPresent = cudartPresent,
            CublasPresent = cublasPresent,
            CublasLtPresent = cublasLtPresent,
            CudaSource = cudaSource,
            NvCudaPath = nvCudaPresent ? nvCudaPath : null,
            CudartPath = cudartPath,
            CublasPath = cublasPath,
            CublasLtPath = cublasLtPath,
            NvCudaVersion = TryGetFileVersion(nvCudaPresent ? nvCudaPath : null),
            CudartVersion = TryGetFileVersion(cudartPath),
            CublasVersion = TryGetFileVersion(cublasPath),
            CublasLtVersion = TryGetFileVersion(cublasLtPath),

            // Intel OpenVINO
            OpenVinoProviderPresent = openVinoProviderPath != null,
            OpenVinoRuntimePresent = openVinoRuntimePath != null,
            OpenVinoProviderPath = openVinoProviderPath,
            OpenVinoRuntimePath = openVinoRuntimePath,
            OpenVinoProviderVersion = TryGetFileVersion(openVinoProviderPath),
            OpenVinoRuntimeVersion = TryGetFileVersion(openVinoRuntimePath),

            // AMD
            VitisAiProviderPresent = vitisAiProviderPath != null,
            VitisAiProviderPath = vitisAiProviderPath,
            VitisAiProviderVersion = TryGetFileVersion(vitisAiProviderPath),
            MiGraphXProviderPresent = migraphXProviderPath != null,
            RocmRuntimePresent = rocmRuntimePath != null,
            MiGraphXProviderPath = migraphXProviderPath,
            RocmRuntimePath = rocmRuntimePath,
            MiGraphXProviderVersion = TryGetFileVersion(migraphXProviderPath),
            RocmRuntimeVersion = TryGetFileVersion(rocmRuntimePath),

            // Qualcomm
            QnnProviderPresent = qnnProviderPath != null,
            QnnRuntimePresent = qnnRuntimePath != null,
            QnnProviderPath = qnnProviderPath,
            QnnRuntimePath = qnnRuntimePath,
            QnnProviderVersion = TryGetFileVersion(qnnProviderPath),
            QnnRuntimeVersion = TryGetFileVersion(qnnRuntimePath)
        };

        DebugLog.Log(
            $"[RuntimeInventory] Completed. " +
            $"SystemDML={inventory.SystemDirectMlPresent}, AppDML={inventory.AppPrivateDirectMlPresent}, BundledDML={inventory.BundledDirectMlPresent}, " +
            $"DMLVersion={inventory.DirectMlVersion ?? "n/a"}, OnnxDMLProvider={inventory.OnnxRuntimeDirectMlPackagePresent}, " +
            $"Vulkan={inventory.SystemVulkanPresent}, nvcuda={inventory.NvCudaPresent}, " +
            $"CUDART={inventory.CudartPresent}, cuBLAS={inventory.CublasPresent}, cuBLASLt={inventory.CublasLtPresent}, CudaSource={inventory.CudaSource}, " +
            $"OpenVINO={inventory.OpenVinoProviderPresent}/{inventory.OpenVinoRuntimePresent}, " +
            $"VitisAI={inventory.VitisAiProviderPresent}, MIGraphX={inventory.MiGraphXProviderPresent}/{inventory.RocmRuntimePresent}, " +
            $"QNN={inventory.QnnProviderPresent}/{inventory.QnnRuntimePresent}, " +
            $"Win1903+={inventory.IsWindows10v1903OrNewer}");

        return inventory;
    }

    /// <summary>
    /// Any exception, a missing key or a non-numeric value yields 0, which makes the 1903 check
    /// false.
    /// </summary>
    private static int GetWindowsBuildNumber()
    {
        try
        {
            using (var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                var build = key?.GetValue("CurrentBuildNumber")?.ToString();
                if (int.TryParse(build, out var b))
                    return b;
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Returns null for a null or nonexistent path, or when reading the version resource throws.
    /// </summary>
    private static string? TryGetFileVersion(string? path)
    {
        if (path == null || !File.Exists(path))
            return null;

        try
        {
            var fvi = FileVersionInfo.GetVersionInfo(path);
            return fvi.FileVersion;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Loads the DLL into the current process, looks up the DirectML append export, and frees this
    /// call's handle in finally, whatever the lookup returns. A failed load returns false. Only the
    /// three listed exception types are caught; any other exception propagates out of GetInventory.
    /// </summary>
    private static bool HasDirectMlProviderFactory(string onnxRuntimePath)
    {
        try
        {
            if (!NativeLibrary.TryLoad(onnxRuntimePath, out var handle))
                return false;
            try
            {
                return NativeLibrary.TryGetExport(
                    handle,
                    "OrtSessionOptionsAppendExecutionProvider_DML",
                    out _);
            }
            finally
            {
                NativeLibrary.Free(handle);
            }
        }
        catch (Exception ex) when (ex is BadImageFormatException or DllNotFoundException
            or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Walks the directories in order and returns the first hit. Any exception for one directory is
    /// swallowed and the search moves on to the next.
    /// </summary>
    private static string? FindFileInSearchPath(IEnumerable<string> directories, string fileName)
    {
        foreach (var dir in directories)
        {
            try
            {
                // A name containing * or ? is treated as a pattern and matched in the top level
                // only; a plain name is combined with the directory and tested with File.Exists.
                if (fileName.Contains('*', StringComparison.Ordinal) ||
                    fileName.Contains('?', StringComparison.Ordinal))
                {
                    // Checked first because EnumerateFiles throws on a missing directory.
                    if (!Directory.Exists(dir))
                        continue;

                    var matchedFile = Directory
                        .EnumerateFiles(dir, fileName, SearchOption.TopDirectoryOnly)
                        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                        .FirstOrDefault();
                    if (matchedFile != null)
                        return matchedFile;

                    // A pattern never falls through to the exact-name check below.
                    continue;
                }

                var fullPath = Path.Combine(dir, fileName);
                if (File.Exists(fullPath))
                    return fullPath;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Name order outranks directory order: every directory is searched for the first name before
    /// the second name is tried.
    /// </summary>
    private static string? FindFirstFileInSearchPath(IEnumerable<string> directories, params string[] fileNames)
    {
        foreach (var fileName in fileNames)
        {
            var found = FindFileInSearchPath(directories, fileName);
            if (found != null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Works like the pattern branch of FindFileInSearchPath, but only reports whether any match
    /// exists. A failing directory is skipped.
    /// </summary>
    private static bool ExistsInSearchPath(IEnumerable<string> directories, string filePattern)
    {
        foreach (var dir in directories)
        {
            try
            {
                if (Directory.Exists(dir) &&
                    Directory.EnumerateFiles(dir, filePattern, SearchOption.TopDirectoryOnly).Any())
                {
                    return true;
                }
            }
            catch { }
        }

        return false;
    }

    /// <summary>
    /// All three libraries must match, but each may sit in a different directory of the list. An
    /// empty list returns false.
    /// </summary>
    private static bool HasCudaPackLibraries(IEnumerable<string> directories)
    {
        return ExistsInSearchPath(directories, "cudart64_*.dll") &&
            ExistsInSearchPath(directories, "cublas64_*.dll") &&
            ExistsInSearchPath(directories, "cublasLt64_*.dll");
    }

    /// <summary>
    /// Pack presence outranks loose libraries, so a complete pack names its source even when the
    /// search list also finds the libraries elsewhere. Loose libraries count only when all three
    /// were found; for example, cudart and cuBLAS without cuBLASLt gives not-present.
    /// </summary>
    private static string BuildCudaSource(
        bool appPrivateCudaPresent,
        bool bundledCudaPresent,
        bool cudartPresent,
        bool cublasPresent,
        bool cublasLtPresent)
    {
        if (appPrivateCudaPresent && bundledCudaPresent)
            return "app-private-and-bundled";
        if (appPrivateCudaPresent)
            return "app-private";
        if (bundledCudaPresent)
            return "bundled";
        if (cudartPresent && cublasPresent && cublasLtPresent)
            return "system-or-path";

        return "not-present";
    }

    /// <summary>
    /// Search order: app directory, then app-private runtime directories, then bundled runtime
    /// directories, then system32, then PATH.  No AddDllDirectory or runtime mutation.
    /// </summary>
    private static IEnumerable<string> EnumerateSearchDirectories(
        IEnumerable<string> runtimeDirs,
        string systemDir)
    {
        // The case-insensitive set keeps the first occurrence of each entry, so a PATH entry equal
        // to the app directory is not searched twice. Entries that differ only by a trailing
        // separator are still treated as distinct.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var dir in runtimeDirs)
        {
            // Blank runtime entries are skipped so Path.Combine and File.Exists are never handed
            // an empty directory.
            if (string.IsNullOrWhiteSpace(dir)) continue;
            if (!seen.Add(dir)) continue;
            yield return dir;
        }

        if (!string.IsNullOrWhiteSpace(systemDir) && seen.Add(systemDir))
            yield return systemDir;

        var pathEnv = Environment.GetEnvironmentVariable("PATH");
        // Without PATH, the sequence ends after the system directory.
        if (string.IsNullOrWhiteSpace(pathEnv)) yield break;

        // Entries are trimmed and empty ones dropped before de-duplication, so padded or doubled
        // separators add no extra searches.
        foreach (var segment in pathEnv.Split(Path.PathSeparator,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!seen.Add(segment)) continue;
            yield return segment;
        }
    }

    /// <summary>
    /// Does an exact-name lookup only, with no wildcard handling, against whichever list it is
    /// given. Like the other helpers, it swallows per-directory errors and returns null when
    /// nothing is found.
    /// </summary>
    private static string? FindFileInDirectories(IEnumerable<string> directories, string fileName)
    {
        foreach (var dir in directories)
        {
            try
            {
                var fullPath = Path.Combine(dir, fileName);
                if (File.Exists(fullPath))
                    return fullPath;
            }
            catch { }
        }
        return null;
    }
}
