using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Lorsabex.App.Windows.Services.Feedback;

/// <summary>Posts guest feature requests and bug reports to the feedback portal API.</summary>
public sealed class FeedbackSubmissionService : IFeedbackSubmissionService
{
    /// <summary>The API refuses request bodies above this size; larger drafts are not sent.</summary>
    public const int MaxRequestBytes = 32_000;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly FeedbackBackendConfiguration _configuration;

    public FeedbackSubmissionService()
        : this(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, FeedbackBackendConfiguration.Default)
    {
    }

    public FeedbackSubmissionService(HttpClient httpClient, FeedbackBackendConfiguration configuration)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public static string BuildRequestJson(FeedbackDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        return JsonSerializer.Serialize(new
        {
            type = draft.Type == FeedbackPostType.BugReport ? "bug_report" : "feature_request",
            title = draft.Title,
            description = draft.Description,
            guestName = string.IsNullOrWhiteSpace(draft.GuestName) ? null : draft.GuestName,
            guestEmail = string.IsNullOrWhiteSpace(draft.GuestEmail) ? null : draft.GuestEmail,
            recognitionOptIn = draft.RecognitionOptIn,
            publicAttributionConsent = draft.PublicAttributionConsent,
            stepsToReproduce = draft.StepsToReproduce,
            expectedResult = draft.ExpectedResult,
            actualResult = draft.ActualResult,
            environment = draft.Environment,
            diagnosticsRequestMode = draft.DiagnosticsRequestMode,
            diagnosticsSummary = draft.DiagnosticsSummary,
        }, JsonOptions);
    }

    public async Task<FeedbackSubmissionResult> SubmitGuestFeedbackAsync(FeedbackDraft draft, CancellationToken cancellationToken)
    {
        var json = BuildRequestJson(draft);
        if (Encoding.UTF8.GetByteCount(json) > MaxRequestBytes)
        {
            return new FeedbackSubmissionResult(
                false,
                "PAYLOAD_TOO_LARGE",
                "Feedback is too long. Shorten the details and try again.",
                null,
                null);
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            _configuration.Resolve($"products/{Uri.EscapeDataString(_configuration.ProductSlug)}/feedback"))
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        request.Headers.TryAddWithoutValidation("Idempotency-Key", draft.IdempotencyKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var error = FeedbackApiError.TryParse(body);
        if (response.IsSuccessStatusCode)
        {
            return new FeedbackSubmissionResult(true, null, null, null, error?.RequestId);
        }

        return new FeedbackSubmissionResult(
            false,
            error?.Code ?? $"HTTP_{(int)response.StatusCode}",
            error?.Message,
            error?.Field,
            error?.RequestId);
    }
}

/// <summary>The portal's error reply: <c>{"error":{"code","message","field"},"requestId"}</c>.</summary>
internal sealed record FeedbackApiError(string? Code, string? Message, string? Field, string? RequestId)
{
    public static FeedbackApiError? TryParse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var error = root.TryGetProperty("error", out var nested) && nested.ValueKind == JsonValueKind.Object ? nested : root;
            return new FeedbackApiError(
                ReadString(error, "code"),
                ReadString(error, "message"),
                ReadString(error, "field"),
                ReadString(root, "requestId"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? ReadString(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
