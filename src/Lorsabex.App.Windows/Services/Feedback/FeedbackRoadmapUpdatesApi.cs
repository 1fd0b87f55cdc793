using System.Net.Http.Json;
using System.Text.Json;

namespace Lorsabex.App.Windows.Services.Feedback;

/// <summary>HTTP client for the public feedback board, roadmap and product updates of the portal API.</summary>
public sealed class FeedbackRoadmapUpdatesApi : IFeedbackRoadmapUpdatesApi
{
    private const string EditTokenHeader = "X-Edit-Token";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly FeedbackBackendConfiguration _configuration;

    public FeedbackRoadmapUpdatesApi()
        : this(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, FeedbackBackendConfiguration.Default)
    {
    }

    public FeedbackRoadmapUpdatesApi(HttpClient httpClient, FeedbackBackendConfiguration configuration)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public Task<FeedbackListResult> ListFeedbackAsync(
        string productSlug,
        string? boardSlug,
        string? workflowStatus,
        string? search,
        string sort,
        string? cursor,
        int limit,
        CancellationToken cancellationToken)
        => SendAsync<FeedbackListResult>(HttpMethod.Get, $"products/{Escape(productSlug)}/feedback" + Query(
            ("board", boardSlug), ("status", workflowStatus), ("search", search), ("sort", sort), ("cursor", cursor), ("limit", limit.ToString())),
            null, null, cancellationToken);

    public Task<FeedbackBoardPost> GetFeedbackAsync(string productSlug, string slug, CancellationToken cancellationToken)
        => SendAsync<FeedbackBoardPost>(HttpMethod.Get, $"products/{Escape(productSlug)}/feedback/{Escape(slug)}", null, null, cancellationToken);

    public Task<FeedbackVoteResult> VoteAsync(string postId, CancellationToken cancellationToken)
        => SendAsync<FeedbackVoteResult>(HttpMethod.Post, $"feedback/{Escape(postId)}/votes", null, null, cancellationToken);

    public Task<CommentsListResult> ListCommentsAsync(string postId, string? cursor, CancellationToken cancellationToken)
        => SendAsync<CommentsListResult>(HttpMethod.Get, $"feedback/{Escape(postId)}/comments" + Query(("cursor", cursor)), null, null, cancellationToken);

    public Task<FeedbackCommentCreateResult> CreateCommentAsync(
        string postId,
        string authorLabel,
        string body,
        bool isAnonymous,
        CancellationToken cancellationToken)
        => SendAsync<FeedbackCommentCreateResult>(HttpMethod.Post, $"feedback/{Escape(postId)}/comments",
            new { authorLabel, body, isAnonymous }, null, cancellationToken);

    public Task<FeedbackComment> UpdateCommentAsync(
        string commentId,
        string authorLabel,
        string body,
        string editToken,
        CancellationToken cancellationToken)
        => SendAsync<FeedbackComment>(HttpMethod.Patch, $"comments/{Escape(commentId)}", new { authorLabel, body }, editToken, cancellationToken);

    public Task DeleteCommentAsync(string commentId, string editToken, CancellationToken cancellationToken)
        => SendAsync<JsonElement?>(HttpMethod.Delete, $"comments/{Escape(commentId)}", null, editToken, cancellationToken);

    public async Task<IReadOnlyList<RoadmapColumn>> GetRoadmapAsync(string productSlug, CancellationToken cancellationToken)
        => await SendAsync<List<RoadmapColumn>>(HttpMethod.Get, $"products/{Escape(productSlug)}/roadmap", null, null, cancellationToken).ConfigureAwait(false);

    public Task<UpdatesListResult> ListUpdatesAsync(string productSlug, string? cursor, CancellationToken cancellationToken)
        => SendAsync<UpdatesListResult>(HttpMethod.Get, $"products/{Escape(productSlug)}/updates" + Query(("cursor", cursor)), null, null, cancellationToken);

    public Task<ProductUpdate> GetUpdateAsync(string productSlug, string slug, CancellationToken cancellationToken)
        => SendAsync<ProductUpdate>(HttpMethod.Get, $"products/{Escape(productSlug)}/updates/{Escape(slug)}", null, null, cancellationToken);

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string relativePath,
        object? body,
        string? editToken,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, _configuration.Resolve(relativePath));
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        if (editToken is not null)
        {
            request.Headers.TryAddWithoutValidation(EditTokenHeader, editToken);
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var error = FeedbackApiError.TryParse(text);
            if (!string.IsNullOrWhiteSpace(error?.Field))
            {
                throw new FeedbackValidationException(error.Field, error.Message ?? "The request was rejected.");
            }

            throw new HttpRequestException(
                $"Feedback portal returned HTTP {(int)response.StatusCode}: {error?.Message ?? error?.Code}",
                null,
                response.StatusCode);
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return default!;
        }

        return JsonSerializer.Deserialize<T>(text, JsonOptions)
            ?? throw new InvalidDataException("The feedback portal returned an empty reply.");
    }

    private static string Escape(string value) => Uri.EscapeDataString(value);

    private static string Query(params (string Name, string? Value)[] parameters)
    {
        var parts = parameters
            .Where(parameter => !string.IsNullOrWhiteSpace(parameter.Value))
            .Select(parameter => $"{parameter.Name}={Uri.EscapeDataString(parameter.Value!)}")
            .ToArray();
        return parts.Length == 0 ? string.Empty : "?" + string.Join("&", parts);
    }
}
