/*
 * Uploads a zipped field-evidence bundle in two HTTP steps and then checks the server's completion
 * receipt against it. UploadAsync hashes the file and reads metadata from two JSON entries inside
 * the zip. It posts that metadata to the configured endpoint to open a session, then PUTs the raw
 * bytes to the URL the session returns, unless the server reports the bundle as already uploaded.
 * When the upload response cannot be parsed, or an already-uploaded session carries no receipt,
 * the receipt is fetched by submission ID. Every HTTP call goes through SendWithRetryAsync. Once
 * the argument and file checks pass, failures other than caller cancellation come back as a result
 * describing stage, category, status class and retryability.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Submits field-evidence bundles to the upload endpoint, a setting (LORSABEX_FIELD_EVIDENCE_URL);
/// without it no upload is attempted and every upload reports the feature unavailable.
/// </summary>
public sealed class AccelerationFieldEvidenceUploader
{
    public const string EndpointEnvironmentVariable = "LORSABEX_FIELD_EVIDENCE_URL";
    /// <summary>
    /// This counts total sends, not retries, so a value of 3 allows at most two retries.
    /// </summary>
    private const int MaxAttempts = 3;
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading, both for the metadata body
    /// that is sent and for the session and receipt responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Null means no usable endpoint, and UploadAsync then stops before any network work.
    /// GetReceiptAsync depends on this value being non-null.
    /// </summary>
    private readonly Uri? _endpoint;

    /// <summary>
    /// An explicit endpoint takes precedence over the environment. An environment value that is not
    /// an absolute URI leaves the endpoint null instead of throwing.
    /// </summary>
    public AccelerationFieldEvidenceUploader(HttpClient? httpClient = null, Uri? endpoint = null)
    {
        _httpClient = httpClient ?? CreateDefaultHttpClient();
        _endpoint = endpoint ??
            (Uri.TryCreate(Environment.GetEnvironmentVariable(EndpointEnvironmentVariable), UriKind.Absolute, out var configured) ? configured : null);
    }

    /// <summary>
    /// Convenience overload that records no attempt ID and skips the expected-hash comparison.
    /// </summary>
    public async Task<AccelerationFieldEvidenceUploadResult> UploadAsync(
        string bundlePath,
        CancellationToken cancellationToken = default) =>
        await UploadAsync(bundlePath, null, null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// A blank path or a missing file throws before anything else happens. A non-blank
    /// expectedSha256 must equal the lowercase hex hash exactly under ordinal comparison, so an
    /// uppercase but otherwise identical hash is rejected.
    /// </summary>
    public async Task<AccelerationFieldEvidenceUploadResult> UploadAsync(
        string bundlePath,
        string? attemptId,
        string? expectedSha256,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bundlePath);
        if (!File.Exists(bundlePath))
        {
            throw new FileNotFoundException("Field evidence bundle was not found.", bundlePath);
        }

        // Reports the feature as unavailable without touching the network, reading the submission
        // ID on a best-effort basis.
        if (_endpoint is null)
        {
            return new AccelerationFieldEvidenceUploadResult(
                false,
                TryReadSubmissionId(bundlePath) ?? "unknown",
                $"Field evidence upload is unavailable: {EndpointEnvironmentVariable} is not set.",
                FailureCategory: "unavailable");
        }

        // Records the last step begun, so a failed result says where the process stopped. This
        // first stage covers the file read, the hash check and reading the zip metadata.
        var failureStage = "local_validation";

        // The catch below turns any exception into a failed result, except an
        // OperationCanceledException raised while the caller's token is cancelled, which
        // propagates. A timeout cancellation with the token still live is reported as a failure.
        try
        {
            var bundleBytes = await File.ReadAllBytesAsync(bundlePath, cancellationToken).ConfigureAwait(false);
            // Lowercase hex is used so that ordinal comparisons against expectedSha256 and the
            // receipt's BundleSha256 can match.
            var sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bundleBytes)).ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(expectedSha256)
                && !string.Equals(expectedSha256, sha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Pending bundle SHA-256 does not match durable campaign state.");
            }
            // Size and hash come from the bytes already read, while the zip entries are read by
            // reopening the file from disk.
            var metadata = ReadMetadata(bundlePath, bundleBytes.Length, sha256, attemptId);
            failureStage = "session_request";
            // A factory is passed instead of a request because a sent HttpRequestMessage cannot be
            // sent again, so each attempt builds a new one.
            var session = await SendWithRetryAsync(
                    () => CreateSessionRequest(metadata),
                    ParseSessionAsync,
                    cancellationToken)
                .ConfigureAwait(false);

            AutomaticAccelerationFieldEvidenceReceipt receipt;
            // Three paths: a new bundle is PUT, an already-uploaded session with a receipt reuses
            // it, and one without a receipt fetches it.
            if (!session.AlreadyUploaded)
            {
                failureStage = "bundle_upload";
                try
                {
                    // A malformed body makes ParseReceiptAsync throw JsonException. That exception
                    // is not transient, so it leaves SendWithRetryAsync on the first attempt and
                    // is caught below.
                    receipt = await SendWithRetryAsync(
                            () => CreateUploadRequest(session, bundleBytes, sha256),
                            ParseReceiptAsync,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    // The upload response could not be parsed; confirm the receipt by submission ID.
                    failureStage = "receipt";
                    receipt = await GetReceiptAsync(metadata.SubmissionId, cancellationToken).ConfigureAwait(false);
                }
            }
            else if (session.Receipt is not null)
            {
                receipt = session.Receipt;
            }
            else
            {
                failureStage = "receipt";
                // Setting the stage first means a failed lookup is reported as a receipt failure,
                // not as a session failure.
                receipt = await GetReceiptAsync(metadata.SubmissionId, cancellationToken).ConfigureAwait(false);
            }
            // Receipts from every path, including one embedded in the session, pass the same
            // check. A mismatch throws InvalidDataException, which is classified as
            // local-validation-rejected.
            ValidateReceipt(receipt, metadata.SubmissionId, sha256);
            return new AccelerationFieldEvidenceUploadResult(true, metadata.SubmissionId, null, null, null, null, receipt, false);
        }
        catch (Exception exception) when (
            exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Only HttpRequestException carries a status. The exceptions SendWithRetryAsync throws
            // for non-success responses always set one.
            var status = (exception as HttpRequestException)?.StatusCode;
            // The sanitizer-rejected category is detected from the message text and overrides the
            // stage with "sanitization".
            var failureCategory = ClassifyFailure(exception);
            // The final flag marks failures worth retrying later: for example, a 503 after three
            // attempts gives http-5xx, "5xx" and true, a 400 gives http-4xx and false, a 404 gives
            // true, and a receipt mismatch gives false.
            return new AccelerationFieldEvidenceUploadResult(
                Uploaded: false,
                SubmissionId: TryReadSubmissionId(bundlePath) ?? "unknown",
                UploadError: exception.GetType().Name + ": " + exception.Message,
                FailureStage: failureCategory == "sanitizer-rejected" ? "sanitization" : failureStage,
                FailureCategory: failureCategory,
                HttpStatusClass: ClassifyHttpStatus(status, exception),
                Receipt: null,
                IsTransient(exception) || status is HttpStatusCode.NotFound or HttpStatusCode.Gone);
        }
    }

    private HttpRequestMessage CreateSessionRequest(UploadMetadata metadata)
    {
        // The session is opened by posting the metadata JSON directly to the configured endpoint.
        var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(metadata, JsonOptions),
                Encoding.UTF8,
                "application/json")
        };
        // The key combines submission ID and hash, so resending the same content reuses the key,
        // while changed bytes under the same ID get a different one.
        request.Headers.TryAddWithoutValidation(
            "Idempotency-Key",
            $"{metadata.SubmissionId}:{metadata.Sha256}");
        return request;
    }

    private static HttpRequestMessage CreateUploadRequest(
        UploadSession session,
        byte[] bundleBytes,
        string sha256)
    {
        // The PUT goes to the server-supplied URL with the session's bearer token, not to the
        // configured endpoint.
        var request = new HttpRequestMessage(HttpMethod.Put, session.UploadUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.UploadToken);
        request.Headers.Add("x-lorsabex-content-sha256", sha256);
        request.Headers.Add("x-lorsabex-sanitizer-version", "2");
        // Each attempt wraps the same byte array in new content, so retries resend identical
        // bytes.
        request.Content = new ByteArrayContent(bundleBytes);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        request.Content.Headers.ContentLength = bundleBytes.LongLength;
        return request;
    }

    /// <summary>
    /// On success, returns the handler's result. A non-success status throws unless it is transient
    /// and attempts remain, in which case control falls through to the delay. Thrown exceptions are
    /// retried only when transient and attempts remain. Transient IOExceptions from the handler
    /// also resend the whole request.
    /// </summary>
    private async Task<T> SendWithRetryAsync<T>(
        Func<HttpRequestMessage> requestFactory,
        Func<HttpResponseMessage, CancellationToken, Task<T>> responseHandler,
        CancellationToken cancellationToken)
    {
        Exception? lastException = null;
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                using var request = requestFactory();
                // With ResponseHeadersRead, the handler streams the body, which it must finish
                // reading before the response is disposed at the end of the iteration.
                using var response = await _httpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    return await responseHandler(response, cancellationToken).ConfigureAwait(false);
                }

                // The body is read only to put it in the error message; for a retried status it is
                // discarded.
                var failureBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!IsTransient(response.StatusCode) || attempt == MaxAttempts)
                {
                    throw new HttpRequestException(
                        $"Field evidence upload returned HTTP {(int)response.StatusCode}: {failureBody}",
                        null,
                        response.StatusCode);
                }
            }
            catch (Exception exception) when (
                (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                && attempt < MaxAttempts
                && IsTransient(exception))
            {
                lastException = exception;
            }

            // Backoff doubles: 250 ms after the first attempt and 500 ms after the second.
            // Cancellation during the wait propagates without being caught here.
            await Task.Delay(TimeSpan.FromMilliseconds(250 * Math.Pow(2, attempt - 1)), cancellationToken)
                .ConfigureAwait(false);
        }

        throw lastException ?? new HttpRequestException("Field evidence upload failed.");
    }

    private static async Task<UploadSession> ParseSessionAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var session = await JsonSerializer.DeserializeAsync<UploadSession>(stream, JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        // Because && binds tighter than ||, an already-uploaded session is accepted even without a
        // URL or token. Otherwise both must be non-blank.
        if (session is null
            || !session.AlreadyUploaded
                && (string.IsNullOrWhiteSpace(session.UploadUrl) || string.IsNullOrWhiteSpace(session.UploadToken)))
        {
            // InvalidDataException is not transient, so an incomplete session is never retried.
            throw new InvalidDataException("Upload session response was incomplete.");
        }

        return session;
    }

    private async Task<AutomaticAccelerationFieldEvidenceReceipt> GetReceiptAsync(
        string submissionId,
        CancellationToken cancellationToken)
    {
        // Resolving "." drops the last path segment: an endpoint path /api/submissions becomes
        // /api/, giving /api/receipts/{id}. With a trailing slash, /api/submissions/ keeps its
        // segment, giving /api/submissions/receipts/{id}.
        var baseEndpoint = new Uri(_endpoint!, ".");
        // Escaping keeps characters such as slashes in the ID inside a single path segment.
        var receiptUri = new Uri(baseEndpoint, $"receipts/{Uri.EscapeDataString(submissionId)}");
        return await SendWithRetryAsync(
                () => new HttpRequestMessage(HttpMethod.Get, receiptUri),
                ParseReceiptAsync,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<AutomaticAccelerationFieldEvidenceReceipt> ParseReceiptAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // A literal JSON null body becomes InvalidDataException, while malformed JSON surfaces as
        // JsonException.
        return await JsonSerializer.DeserializeAsync<AutomaticAccelerationFieldEvidenceReceipt>(
                stream,
                JsonOptions,
                cancellationToken)
            .ConfigureAwait(false)
            ?? throw new InvalidDataException("Completion receipt was missing.");
    }

    private static void ValidateReceipt(
        AutomaticAccelerationFieldEvidenceReceipt receipt,
        string submissionId,
        string sha256)
    {
        // Requires schema 1, an exact ID and hash match, status "completed" or
        // "completed_invalid", and storage verification "verified".
        if (receipt.SchemaVersion != 1
            || !string.Equals(receipt.SubmissionId, submissionId, StringComparison.Ordinal)
            || !string.Equals(receipt.BundleSha256, sha256, StringComparison.Ordinal)
            || receipt.Status is not ("completed" or "completed_invalid")
            || !string.Equals(receipt.StorageVerificationState, "verified", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Server completion receipt did not match the pending bundle.");
        }
    }

    /// <summary>
    /// A missing property or a value of the wrong kind throws a non-InvalidDataException exception,
    /// which ClassifyFailure reports as upload-error and which is not retryable.
    /// </summary>
    private static UploadMetadata ReadMetadata(string bundlePath, long sizeBytes, string sha256, string? attemptId)
    {
        using var archive = ZipFile.OpenRead(bundlePath);
        using var fieldDocument = ReadJson(archive, "field-evidence.json");
        using var sanitizerDocument = ReadJson(archive, "privacy/sanitizer-report.json");
        var root = fieldDocument.RootElement;
        var sanitizer = sanitizerDocument.RootElement;
        if (!sanitizer.GetProperty("passed").GetBoolean())
        {
            // The word "sanitization" in this message is what ClassifyFailure matches to produce
            // sanitizer-rejected.
            throw new InvalidDataException("A bundle with failed sanitization cannot be uploaded.");
        }

        var fieldTest = root.GetProperty("fieldTest");
        var consent = root.GetProperty("consent");
        var hardware = root.GetProperty("hardwareClassification");
        // SanitizerPassed is read again here and is always true at this point, because of the
        // check above.
        return new UploadMetadata(
            root.GetProperty("schemaVersion").GetInt32(),
            fieldTest.GetProperty("submissionId").GetString()!,
            fieldTest.GetProperty("createdAtUtc").GetDateTimeOffset(),
            fieldTest.GetProperty("appVersion").GetString()!,
            fieldTest.GetProperty("buildChannel").GetString()!,
            fieldTest.GetProperty("collectionMode").GetString()!,
            fieldTest.GetProperty("anonymousDeviceId").GetString()!,
            consent.GetProperty("consentVersion").GetString()!,
            sanitizer.GetProperty("sanitizerVersion").GetString()!,
            sanitizer.GetProperty("passed").GetBoolean(),
            sanitizer.GetProperty("audioIncluded").GetBoolean(),
            sanitizer.GetProperty("transcriptsIncluded").GetBoolean(),
            hardware.GetProperty("hardwareClass").GetString()!,
            sizeBytes,
            sha256,
            attemptId);
    }

    private static JsonDocument ReadJson(ZipArchive archive, string name)
    {
        var entry = archive.GetEntry(name)
            ?? throw new InvalidDataException($"Field evidence bundle is missing {name}.");
        using var stream = entry.Open();
        // Parse consumes the whole entry before the stream is disposed, so the returned document
        // outlives it. The caller disposes the document.
        return JsonDocument.Parse(stream);
    }

    /// <summary>
    /// Any failure, including an unreadable zip or a missing property, yields null, which callers
    /// replace with "unknown".
    /// </summary>
    private static string? TryReadSubmissionId(string bundlePath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(bundlePath);
            using var document = ReadJson(archive, "field-evidence.json");
            return document.RootElement
                .GetProperty("fieldTest")
                .GetProperty("submissionId")
                .GetString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Treats 408, 429 and every 5xx status as transient.
    /// </summary>
    private static bool IsTransient(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
            || (int)statusCode >= 500;

    /// <summary>
    /// A status-bearing HttpRequestException is judged by its status, while one without a status,
    /// such as a connection failure, counts as transient. A cancellation wrapping TimeoutException
    /// is how HttpClient reports its own timeout.
    /// </summary>
    private static bool IsTransient(Exception exception) => exception switch
    {
        HttpRequestException { StatusCode: { } status } => IsTransient(status),
        HttpRequestException or IOException or TimeoutException => true,
        OperationCanceledException { InnerException: TimeoutException } => true,
        _ => false
    };

    /// <summary>
    /// Order matters here: the sanitization message is tested before the general
    /// InvalidDataException case, and 5xx before any other status.
    /// </summary>
    private static string ClassifyFailure(Exception exception) => exception switch
    {
        InvalidDataException invalid when invalid.Message.Contains(
            "sanitization",
            StringComparison.OrdinalIgnoreCase) => "sanitizer-rejected",
        InvalidDataException => "local-validation-rejected",
        HttpRequestException { StatusCode: { } statusCode } when (int)statusCode >= 500 => "http-5xx",
        HttpRequestException { StatusCode: { } } => "http-4xx",
        HttpRequestException or IOException or TimeoutException => "network",
        _ => "upload-error"
    };

    /// <summary>
    /// Examples: 429 gives "4xx", 502 gives "5xx", no status with an IOException gives "network",
    /// and any other statusless exception gives null.
    /// </summary>
    private static string? ClassifyHttpStatus(HttpStatusCode? status, Exception exception) =>
        status is { } value && (int)value >= 500 ? "5xx"
            : status is { } clientValue && (int)clientValue >= 400 ? "4xx"
            : status is { } successValue && (int)successValue >= 200 ? "2xx"
            : exception is HttpRequestException or IOException or TimeoutException ? "network"
            : null;

    private static HttpClient CreateDefaultHttpClient()
    {
        // Routes through the system proxy using the current user's default credentials.
        var client = new HttpClient(new HttpClientHandler
        {
            UseProxy = true,
            Proxy = HttpClient.DefaultProxy,
            DefaultProxyCredentials = CredentialCache.DefaultCredentials
        });
        // The timeout applies to each send separately, so every retry attempt gets its own two
        // minutes.
        client.Timeout = TimeSpan.FromMinutes(2);
        return client;
    }

    /// <summary>
    /// Serialized with camelCase names as the session POST body; a null AttemptId is written as
    /// null.
    /// </summary>
    private sealed record UploadMetadata(
        int SchemaVersion,
        string SubmissionId,
        DateTimeOffset CreatedAtUtc,
        string AppVersion,
        string BuildChannel,
        string CollectionMode,
        string AnonymousDeviceId,
        string ConsentVersion,
        string SanitizerVersion,
        bool SanitizerPassed,
        bool AudioIncluded,
        bool TranscriptsIncluded,
        string HardwareClass,
        long SizeBytes,
        string Sha256,
        string? AttemptId);

    /// <summary>
    /// Deserialized from the session response; AlreadyUploaded and Receipt take their defaults when
    /// the response omits them.
    /// </summary>
    private sealed record UploadSession(
        string UploadUrl,
        string UploadToken,
        bool AlreadyUploaded = false,
        AutomaticAccelerationFieldEvidenceReceipt? Receipt = null);
}
