/*
 * Loads a shader package manifest from a path relative to the application directory and checks its
 * schema, target, profiles and register names. It then verifies the non-shader artifacts on disk
 * and returns the parsed manifest with a pack URI for the pixel shader and an optional fallback
 * file path. Load sets the order: the path is resolved and confined below the base directory
 * before any read, Validate checks the deserialized manifest, and only then does ValidateArtifacts
 * touch other files. The manifest classes mirror the JSON shape and supply defaults for absent
 * fields.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorsabex.App.Windows.Shaders;

internal static class PaperShaderPackageLoader {
    /// <summary>
    /// Web defaults plus case-insensitive matching let JSON keys bind regardless of letter case,
    /// alongside the explicit JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) {
        PropertyNameCaseInsensitive = true
    };

    internal static LoadedPaperShaderPackage Load(string packagePath) {
        if (string.IsNullOrWhiteSpace(packagePath)) {
            throw new ArgumentException("A shader package path is required.", nameof(packagePath));
        }

        // Forward slashes become the platform separator before combining with the base directory.
        // GetFullPath collapses ".." segments, so the following check sees the real target. An
        // absolute packagePath makes Path.Combine drop the base directory, and the check then
        // rejects it unless it still lies below that directory.
        var normalized = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, packagePath.Replace('/', Path.DirectorySeparatorChar)));
        EnsureUnderBaseDirectory(normalized);
        if (!File.Exists(normalized)) {
            throw new FileNotFoundException("Paper Shader package manifest was not found.", normalized);
        }

        var json = File.ReadAllText(normalized);
        // A JSON document that is just null deserializes to null and is reported as an empty
        // manifest.
        var manifest = JsonSerializer.Deserialize<PaperShaderPackageManifest>(json, Options)
            ?? throw new InvalidDataException("Paper Shader manifest is empty.");
        Validate(manifest);

        var folder = Path.GetDirectoryName(normalized)!;
        ValidateArtifacts(folder, manifest.Artifacts);
        // Single cannot fail here because Validate already required exactly one pixelShader
        // artifact.
        var shader = manifest.Artifacts.Single(x => x.Kind == "pixelShader");
        var assemblyName = typeof(PaperShaderPackageLoader).Assembly.GetName().Name;
        var shaderUri = new Uri($"pack://application:,,,/{assemblyName};component/{shader.File.Replace('\\', '/')}", UriKind.Absolute);
        string? fallback = null;
        if (manifest.Fallback is not null) {
            fallback = Path.GetFullPath(Path.Combine(folder, manifest.Fallback.File));
            EnsureUnderBaseDirectory(fallback);
            // A missing fallback file only leaves FallbackPath null, but a fallback path outside
            // the application directory still throws.
            if (!File.Exists(fallback)) fallback = null;
        }

        return new LoadedPaperShaderPackage(manifest, normalized, shaderUri, fallback);
    }

    private static void Validate(PaperShaderPackageManifest m) {
        // Schema and version must both match exactly, using ordinal string comparison.
        if (m.Schema != "paper-shaders/windows-package@1" || m.PackageVersion != 1) {
            throw new NotSupportedException($"Unsupported Paper Shader package {m.Schema} version {m.PackageVersion}.");
        }
        if (m.Target.Backend != "wpf-ps-3-0" || m.Target.ShaderModel != "3.0") {
            throw new NotSupportedException($"Unsupported shader target {m.Target.Backend}/{m.Target.ShaderModel}.");
        }
        if (m.Profiles.Length == 0) throw new InvalidDataException("The shader package has no render profile.");
        // Count rather than Any, so both a missing and a duplicated pixelShader entry are
        // rejected.
        if (m.Artifacts.Count(x => x.Kind == "pixelShader") != 1) {
            throw new InvalidDataException("The shader package must declare exactly one pixelShader artifact.");
        }
        foreach (var u in m.Uniforms) {
            // Constant registers c0 through c7 are accepted, and sampler registers s0 through s3.
            if (!TryRegister(u.Register, 'c', 7, out _)) throw new InvalidDataException($"Unsupported constant register '{u.Register}'.");
        }
        foreach (var s in m.Samplers) {
            if (!TryRegister(s.Register, 's', 3, out _)) throw new InvalidDataException($"Unsupported sampler register '{s.Register}'.");
        }
    }

    /// <summary>
    /// Accepts a prefix character followed by a decimal index in 0..maximum. With prefix 'c' and
    /// maximum 7, "c5" returns true with 5, "c8" fails the range, "c" fails the length test, and
    /// "C5" fails because the prefix match is case sensitive. The out value is meaningful only when
    /// this returns true.
    /// </summary>
    internal static bool TryRegister(string value, char prefix, int maximum, out int register) {
        register = -1;
        return value.Length > 1 && value[0] == prefix && int.TryParse(value.AsSpan(1), out register)
            && register >= 0 && register <= maximum;
    }

    private static void ValidateArtifacts(string folder, IEnumerable<PaperShaderArtifact> artifacts) {
        // The pixel shader is reached through the pack URI built in Load, so it is neither
        // required on disk nor checksummed here.
        foreach (var artifact in artifacts.Where(x => x.Kind != "pixelShader")) {
            var path = Path.GetFullPath(Path.Combine(folder, artifact.File));
            EnsureUnderBaseDirectory(path);
            if (!File.Exists(path)) throw new FileNotFoundException($"Shader artifact '{artifact.File}' is missing.", path);
            // Artifacts without a checksum only need to exist.
            if (artifact.Checksum is not null) {
                var bytes = File.ReadAllBytes(path);
                // The expected checksum's prefix picks the algorithm. "sha256:" yields lowercase
                // hex of SHA-256. "fnv1a32:" yields the 32-bit FNV-1a hash as eight lowercase hex
                // digits; an empty file gives fnv1a32:811c9dc5. Any other prefix yields null.
                var actual = artifact.Checksum.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                    ? "sha256:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant()
                    : artifact.Checksum.StartsWith("fnv1a32:", StringComparison.OrdinalIgnoreCase)
                        ? $"fnv1a32:{Fnv1A32(bytes):x8}"
                        : null;
                if (actual is null) throw new InvalidDataException($"Unsupported checksum algorithm for shader artifact '{artifact.File}'.");
                // The comparison ignores case, so uppercase hex digits or an uppercase prefix in
                // the manifest still match.
                if (!StringComparer.OrdinalIgnoreCase.Equals(actual, artifact.Checksum)) {
                    throw new InvalidDataException($"Shader artifact checksum mismatch for '{artifact.File}'.");
                }
            }
        }
    }

    /// <summary>
    /// Standard 32-bit FNV-1a: starting from the offset basis, each byte is XORed in and the result
    /// multiplied by the FNV prime, with unsigned overflow wrapping modulo 2^32.
    /// </summary>
    private static uint Fnv1A32(IEnumerable<byte> bytes) {
        uint hash = 2166136261;
        foreach (var b in bytes) {
            hash ^= b;
            hash *= 16777619;
        }
        return hash;
    }

    /// <summary>
    /// Resolves relative to the manifest's folder. For example, manifest Base/pkg/m.json with
    /// "tex/n.png" gives Base/pkg/tex/n.png. Any result that climbs out of the application
    /// directory throws.
    /// </summary>
    internal static string ResolveAssetPath(string manifestPath, string relativePath) {
        var path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(manifestPath)!, relativePath));
        EnsureUnderBaseDirectory(path);
        return path;
    }

    private static void EnsureUnderBaseDirectory(string path) {
        // The appended separator stops a sibling folder such as "AppX" from passing as lying under
        // "App". The base directory itself also fails, since only paths below it match. Case is
        // ignored, as in Windows paths.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidDataException("Shader package paths must remain below the application directory.");
        }
    }
}

/// <summary>
/// Defaults give empty strings, arrays and objects for fields missing from the JSON, so Validate
/// can read Target, Profiles, Uniforms and Samplers without null checks.
/// </summary>
internal sealed class PaperShaderPackageManifest {
    [JsonPropertyName("schema")] public string Schema { get; init; } = "";
    [JsonPropertyName("packageVersion")] public int PackageVersion { get; init; }
    [JsonPropertyName("shader")] public PaperShaderIdentity Shader { get; init; } = new();
    [JsonPropertyName("target")] public PaperShaderTarget Target { get; init; } = new();
    [JsonPropertyName("profiles")] public PaperShaderRenderProfile[] Profiles { get; init; } = [];
    [JsonPropertyName("motion")] public PaperShaderMotion Motion { get; init; } = new();
    [JsonPropertyName("uniforms")] public PaperShaderUniform[] Uniforms { get; init; } = [];
    [JsonPropertyName("samplers")] public PaperShaderSampler[] Samplers { get; init; } = [];
    [JsonPropertyName("artifacts")] public PaperShaderArtifact[] Artifacts { get; init; } = [];
    [JsonPropertyName("fallback")] public PaperShaderFallback? Fallback { get; init; }
}

internal sealed class PaperShaderIdentity {
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("preset")] public string Preset { get; init; } = "";
}

internal sealed class PaperShaderTarget {
    [JsonPropertyName("backend")] public string Backend { get; init; } = "";
    [JsonPropertyName("shaderModel")] public string ShaderModel { get; init; } = "";
}

internal sealed class PaperShaderMotion {
    [JsonPropertyName("timeUnit")] public string TimeUnit { get; init; } = "seconds";
    [JsonPropertyName("speed")] public double Speed { get; init; } = 1;
}

internal sealed class PaperShaderUniform {
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("register")] public string Register { get; init; } = "";
    [JsonPropertyName("runtime")] public bool Runtime { get; init; }
    /// <summary>
    /// Left null when the JSON has no value for this uniform.
    /// </summary>
    [JsonPropertyName("value")] public double[]? Value { get; init; }
}

internal sealed class PaperShaderSampler {
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("register")] public string Register { get; init; } = "";
    [JsonPropertyName("file")] public string File { get; init; } = "";
    [JsonPropertyName("wrap")] public string Wrap { get; init; } = "clamp";
    [JsonPropertyName("filter")] public string Filter { get; init; } = "linear";
}

internal sealed class PaperShaderArtifact {
    [JsonPropertyName("file")] public string File { get; init; } = "";
    [JsonPropertyName("kind")] public string Kind { get; init; } = "";
    [JsonPropertyName("checksum")] public string? Checksum { get; init; }
}

internal sealed class PaperShaderFallback {
    [JsonPropertyName("file")] public string File { get; init; } = "";
    [JsonPropertyName("stretch")] public string Stretch { get; init; } = "UniformToFill";
}

internal sealed class PaperShaderRenderProfile {
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    /// <summary>
    /// Optional, unlike DesignSize, which defaults to a zero-by-zero size when absent.
    /// </summary>
    [JsonPropertyName("outputSize")] public PaperShaderSize? OutputSize { get; init; }
    [JsonPropertyName("designSize")] public PaperShaderSize DesignSize { get; init; } = new();
    [JsonPropertyName("fit")] public string Fit { get; init; } = "cover";
    [JsonPropertyName("anchor")] public PaperShaderPoint Anchor { get; init; } = new();
    [JsonPropertyName("scale")] public double Scale { get; init; } = 1;
    [JsonPropertyName("offset")] public PaperShaderPoint Offset { get; init; } = new();
    [JsonPropertyName("dpiMode")] public string DpiMode { get; init; } = "physicalPixels";
    [JsonPropertyName("resizeMode")] public string ResizeMode { get; init; } = "responsive";
}

internal sealed class PaperShaderSize {
    [JsonPropertyName("width")] public double Width { get; init; }
    [JsonPropertyName("height")] public double Height { get; init; }
}

internal sealed class PaperShaderPoint {
    /// <summary>
    /// Each coordinate defaults to 0.5 when the JSON omits it.
    /// </summary>
    [JsonPropertyName("x")] public double X { get; init; } = 0.5;
    [JsonPropertyName("y")] public double Y { get; init; } = 0.5;
}

/// <summary>
/// ManifestPath is the full normalized path and can be passed to ResolveAssetPath. FallbackPath is
/// null when no fallback is declared or its file does not exist.
/// </summary>
internal sealed record LoadedPaperShaderPackage(
    PaperShaderPackageManifest Manifest,
    string ManifestPath,
    Uri ShaderUri,
    string? FallbackPath);
