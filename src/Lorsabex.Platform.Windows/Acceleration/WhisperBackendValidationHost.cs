/*
 * Runs Whisper backend validation in a child copy of the running executable, so native model
 * loading happens outside the calling process. The runner writes a JSON request into a fresh temp
 * folder and starts the same executable with the host marker plus the request and response paths.
 * It waits under a timeout, then reads the JSON result back and stamps the child's exit code onto
 * it. On the child side, the host checks the model file hash, loads the engine, and transcribes a
 * silent clip twice. It then judges the loaded backend and the two transcripts. Both sides use
 * identical web-default JSON options, so property names round-trip.
 */
using System.Diagnostics;
using System.Text.Json;
using Lorsabex.Core.Acceleration;
using Lorsabex.Core.Asr;

#pragma warning disable S3459 // JSON contract records are solely initialized by deserialization.
namespace Lorsabex.Platform.Windows.Acceleration;

/// <summary>
/// Dedicated isolated validation host that keeps Whisper native loading out of the
/// user interface process.
/// </summary>
public sealed class WhisperBackendValidationProcessRunner
    : IWhisperBackendValidationProcessRunner
{
    /// <summary>
    /// The application's startup must route on this marker, because the child is launched from the
    /// same executable. IsHostInvocation matches it ordinally as the first of exactly three
    /// arguments.
    /// </summary>
    internal const string HostArgument = "--lorsabex-whisper-backend-validation";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. They must match the host's
    /// options, or result properties will not bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<WhisperBackendValidationProcessResult> RunAsync(
        WhisperBackendValidationProcessRequest request,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // The child is this same binary, so a missing or unresolvable path means no host can be
        // launched at all.
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            return Failure(
                "The Lorsabex validation host executable could not be resolved.",
                BackendValidationFailureCategory.RuntimeComponentMissing,
                -1);
        }

        // The "N" GUID format gives 32 hex digits, so each run gets its own folder and concurrent
        // validations never share request or response files.
        var workspace = Path.Combine(
            Path.GetTempPath(),
            "Lorsabex",
            "WhisperValidation",
            Guid.NewGuid().ToString("N"));
        var requestPath = Path.Combine(workspace, "request.json");
        var resultPath = Path.Combine(workspace, "response.json");
        Directory.CreateDirectory(workspace);

        try
        {
            // If the caller cancels here, the finally block still removes the workspace.
            await File.WriteAllTextAsync(
                requestPath,
                JsonSerializer.Serialize(request, JsonOptions),
                ct).ConfigureAwait(false);

            // ArgumentList with UseShellExecute off passes each path as one argument, so temp
            // paths containing spaces arrive intact.
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };
            process.StartInfo.ArgumentList.Add(HostArgument);
            process.StartInfo.ArgumentList.Add(requestPath);
            process.StartInfo.ArgumentList.Add(resultPath);

            // A start that throws instead of returning false propagates to the caller after
            // workspace cleanup.
            if (!process.Start())
            {
                return Failure(
                    "The Whisper validation host did not start.",
                    BackendValidationFailureCategory.ProviderLoadFailed,
                    -1);
            }

            // The linked token fires on either caller cancellation or timeout. Both surface as the
            // same exception and are told apart below.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                TryTerminate(process);
                // Only caller cancellation is rethrown; anything else was the timeout. For
                // example, 2.5 seconds formats as "2.5" and 90 seconds as "90".
                if (ct.IsCancellationRequested)
                {
                    throw;
                }

                return Failure(
                    $"Whisper backend validation timed out after {timeout.TotalSeconds:0.#} seconds.",
                    BackendValidationFailureCategory.TimedOut,
                    -1);
            }

            // The child exits without a file when it crashed before writing, or when it rejected
            // its arguments with code 64.
            if (!File.Exists(resultPath))
            {
                return Failure(
                    $"Whisper validation host exited with code {process.ExitCode} without a result.",
                    BackendValidationFailureCategory.UnknownFailure,
                    process.ExitCode);
            }

            var json = await File.ReadAllTextAsync(resultPath, ct).ConfigureAwait(false);
            // A JSON literal null yields a null result, while malformed JSON throws after cleanup.
            // The child's real exit code replaces whatever ExitCode the file held.
            var result = JsonSerializer.Deserialize<WhisperBackendValidationProcessResult>(json, JsonOptions);
            return result is null
                ? Failure(
                    "Whisper validation host returned an invalid result.",
                    BackendValidationFailureCategory.UnknownFailure,
                    process.ExitCode)
                : result with { ExitCode = process.ExitCode };
        }
        finally
        {
            // Runs on every path, including the rethrown cancellation, after the child has exited
            // or been killed.
            try
            {
                Directory.Delete(workspace, recursive: true);
            }
            catch
            {
                // Validation artifacts are temporary; cleanup must not affect backend status.
            }
        }
    }

    /// <summary>
    /// Kills the whole process tree so helpers started by the child end too, then waits up to five
    /// seconds for exit.
    /// </summary>
    private static void TryTerminate(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
        }
        catch
        {
            // The process already exited or cannot be terminated by this user context.
        }
    }

    /// <summary>
    /// Runner-side failures report -1 because no child exit code exists, unlike the host's own
    /// failures, which use 1.
    /// </summary>
    private static WhisperBackendValidationProcessResult Failure(
        string message,
        BackendValidationFailureCategory category,
        int exitCode)
        => new()
        {
            Passed = false,
            ErrorMessage = message,
            FailureCategory = category,
            ExitCode = exitCode
        };
}

/// <summary>
/// Runs native Whisper model load and GPU initialization in a host
/// that the caller owns and can terminate on timeout or cancellation.
/// </summary>
public static class WhisperBackendValidationHost
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Three arguments are expected: the marker, the request path and the response path.
    /// </summary>
    public static bool IsHostInvocation(string[] args)
        => args.Length == 3
            && string.Equals(args[0], WhisperBackendValidationProcessRunner.HostArgument, StringComparison.Ordinal);

    public static async Task<int> RunAsync(string[] args, CancellationToken ct = default)
    {
        if (!IsHostInvocation(args))
        {
            // Returns without writing a response, so the runner reports a missing result with this
            // exit code.
            return 64;
        }

        WhisperBackendValidationProcessResult result;
        try
        {
            var requestJson = await File.ReadAllTextAsync(args[1], ct).ConfigureAwait(false);
            var request = JsonSerializer.Deserialize<WhisperBackendValidationProcessRequest>(requestJson, JsonOptions)
                ?? throw new InvalidDataException("Validation request was empty.");

            // The hash is computed even when no expected hash is given, so the result always
            // reports the model's identity on the success path.
            var modelSha256 = await WhisperValidationArtifactIdentity.ComputeFileSha256Async(
                request.ModelPath,
                ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(request.ExpectedModelSha256)
                && !string.Equals(modelSha256, request.ExpectedModelSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"Model artifact hash mismatch. Expected '{request.ExpectedModelSha256}', got '{modelSha256}'.");
            }

            // The engine is created with GPU preferred for the requested backend and device.
            // Whether that backend actually loaded is checked after the runs.
            using var engine = new WhisperCppRuntimeEngineFactory().Create(
                preferGpu: true,
                request.RequestedBackendId,
                request.RequestedGpuDeviceId);
            await engine.InitializeAsync(request.ModelPath, ct).ConfigureAwait(false);

            var transcripts = new List<string>();
            // Each of the two runs opens a fresh session on identical input, so the transcripts
            // are directly comparable for stability.
            for (var run = 0; run < 2; run++)
            {
                engine.StartSession(new AsrSessionConfig
                {
                    EngineId = "whisper-cpp",
                    ModelName = request.ModelName,
                    Language = "en",
                    BackendId = request.RequestedBackendId
                });
                engine.PushAudio(BuildCorrectnessFixture());
                transcripts.Add(NormalizeTranscript(await engine.StopAndFinalizeAsync(ct).ConfigureAwait(false)));
            }

            // A null reported backend is taken as "cpu", so a request for "cpu" passes the backend
            // check when the engine names none.
            var actualBackendId = engine.ActualBackendId ?? "cpu";
            var fixtureAssessment = AssessStabilityFixture(transcripts);
            var runtimeBinaryIdentity = await WhisperValidationArtifactIdentity
                .CaptureLoadedRuntimeAsync(ct).ConfigureAwait(false);
            var adapterDiagnostic = new WhisperNetRuntimeAdapterProbe().Probe(new WhisperRuntimeAdapterProbeRequest
            {
                RequestedBackendId = request.RequestedBackendId,
                RequestedGpuDeviceId = request.RequestedGpuDeviceId,
                RequestedAdapter = request.RequestedAdapter,
                LoadedBackendId = actualBackendId
            });
            // Passing needs both a case-insensitive backend match and a stable fixture. The
            // message and category test the mismatch first, so a wrong backend is reported ahead
            // of unstable transcripts.
            result = new WhisperBackendValidationProcessResult
            {
                Passed = string.Equals(
                    actualBackendId,
                    request.RequestedBackendId,
                    StringComparison.OrdinalIgnoreCase) && fixtureAssessment.Passed,
                ActualBackendId = actualBackendId,
                RuntimeAdapterDiagnostic = adapterDiagnostic,
                ModelArtifactSha256 = modelSha256,
                ModelVersion = request.ModelVersion,
                RuntimeBinaryIdentity = runtimeBinaryIdentity,
                CorrectnessFixtureId = "digital-silence-stability-16khz-v2",
                CorrectnessMeasuredRunCount = transcripts.Count,
                TranscriptStable = fixtureAssessment.TranscriptStable,
                NonSpeechOutputDetected = fixtureAssessment.NonSpeechOutputDetected,
                TranscriptSha256 = transcripts.Select(HashTranscript).ToArray(),
                ErrorMessage = !string.Equals(
                    actualBackendId,
                    request.RequestedBackendId,
                    StringComparison.OrdinalIgnoreCase)
                    ? $"Whisper validation loaded '{actualBackendId}' instead of requested '{request.RequestedBackendId}'."
                    : fixtureAssessment.Passed
                        ? null
                        : "Whisper produced unstable transcripts for the repeated stability fixture.",
                FailureCategory = !string.Equals(
                    actualBackendId,
                    request.RequestedBackendId,
                    StringComparison.OrdinalIgnoreCase)
                    ? BackendValidationFailureCategory.BackendMismatch
                    : fixtureAssessment.Passed
                        ? BackendValidationFailureCategory.None
                        : BackendValidationFailureCategory.CorrectnessCheckFailed,
                ExitCode = 0
            };
        }
        catch (Exception ex)
        {
            // Every exception lands here, including the hash mismatch thrown above and
            // cancellation, and becomes a failed result with exit code 1.
            result = new WhisperBackendValidationProcessResult
            {
                Passed = false,
                ErrorMessage = ex.Message,
                ErrorDetails = ex.ToString(),
                FailureCategory = Classify(ex),
                ExitCode = 1
            };
        }

        // No cancellation token is passed so that a cancelled run still leaves its failure result
        // for the runner to read.
        await File.WriteAllTextAsync(args[2], JsonSerializer.Serialize(result, JsonOptions), CancellationToken.None)
            .ConfigureAwait(false);
        return result.Passed ? 0 : 1;
    }

    /// <summary>
    /// 32,000 zero samples are two seconds of digital silence at the 16 kHz rate named in the
    /// fixture ID.
    /// </summary>
    internal static short[] BuildCorrectnessFixture() => new short[32_000];

    /// <summary>
    /// Splitting on a null separator array splits on any whitespace. For example, "  Hello\n World
    /// " becomes "hello world", and null becomes "".
    /// </summary>
    internal static string NormalizeTranscript(string transcript)
        => string.Join(' ', (transcript ?? string.Empty)
            .Split((char[])null!, StringSplitOptions.RemoveEmptyEntries))
            .Trim()
            .ToLowerInvariant();

    /// <summary>
    /// Stability needs at least two transcripts and only one distinct normalized value. Passed and
    /// TranscriptStable are both set to it, while non-speech output is flagged but does not fail
    /// the check. For example, ["you", "you"] passes with output detected, and ["you", ""] fails.
    /// </summary>
    internal static WhisperStabilityFixtureAssessment AssessStabilityFixture(
        IReadOnlyList<string> transcripts)
    {
        var normalized = transcripts.Select(NormalizeTranscript).ToArray();
        var stable = normalized.Length >= 2
            && normalized.Distinct(StringComparer.Ordinal).Count() == 1;
        return new WhisperStabilityFixtureAssessment(
            stable,
            stable,
            normalized.Any(transcript => !string.IsNullOrEmpty(transcript)));
    }

    /// <summary>
    /// Produces 64 lowercase hex characters from the UTF-8 bytes, recorded instead of raw
    /// transcript text.
    /// </summary>
    private static string HashTranscript(string transcript)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(transcript))).ToLowerInvariant();

    /// <summary>
    /// The first matching keyword group wins, so order matters. A hash mismatch message maps to
    /// artifact integrity. "runtime dll missing" maps to a missing component before the load group
    /// is reached. A DllNotFoundException type name has no space in "not found" and falls to the
    /// load group only through its message or "dll".
    /// </summary>
    private static BackendValidationFailureCategory Classify(Exception ex)
    {
        var text = (ex.GetType().Name + " " + ex.Message).ToLowerInvariant();
        if (text.Contains("hash mismatch") || text.Contains("artifact integrity"))
        {
            return BackendValidationFailureCategory.ArtifactIntegrityFailed;
        }
        if (text.Contains("not found") || text.Contains("missing"))
        {
            return BackendValidationFailureCategory.RuntimeComponentMissing;
        }
        if (text.Contains("adapter") || text.Contains("device") || text.Contains("unsupported"))
        {
            return BackendValidationFailureCategory.AdapterUnsupported;
        }
        if (text.Contains("load") || text.Contains("dll")
            || text.Contains("runtime") || text.Contains("vulkan") || text.Contains("cuda"))
        {
            return BackendValidationFailureCategory.ProviderLoadFailed;
        }
        return BackendValidationFailureCategory.UnknownFailure;
    }
}

/// <summary>
/// Carries the stability outcome from AssessStabilityFixture into the host result.
/// </summary>
internal sealed record WhisperStabilityFixtureAssessment(
    bool Passed,
    bool TranscriptStable,
    bool NonSpeechOutputDetected);

/// <summary>Identity of the loaded Whisper runtime binaries.</summary>
public sealed record WhisperRuntimeBinaryIdentity
{
    /// <summary>
    /// All three members are required, so every identity must be built with its aggregate hash,
    /// file names and per-file identities.
    /// </summary>
    public required string AggregateSha256 { get; init; }
    public required IReadOnlyList<string> FileNames { get; init; }
    public required IReadOnlyList<RuntimeBinaryArtifactIdentity> Files { get; init; }
}
#pragma warning restore S3459
