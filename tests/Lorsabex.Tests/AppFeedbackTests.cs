using System.Net;
using System.Net.Sockets;
using System.Text;
using Lorsabex.App.Windows.Services.Feedback;

namespace Lorsabex.Tests;

/// <summary>A one-reply-at-a-time HTTP server on 127.0.0.1 that records what it received.</summary>
internal sealed class LocalJsonServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public List<(string Method, string Path, string Body, string? IdempotencyKey)> Requests { get; } = [];
    public Uri BaseAddress { get; }

    public LocalJsonServer(Func<HttpListenerRequest, (int Status, string Body)> reply)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseAddress = new Uri($"http://127.0.0.1:{port}/api/");
        _listener.Prefixes.Add(BaseAddress.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                lock (Requests) Requests.Add((context.Request.HttpMethod, context.Request.Url!.PathAndQuery, body, context.Request.Headers["Idempotency-Key"]));
                var (status, text) = reply(context.Request);
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(text);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

public sealed class AppFeedbackTests
{
    private static FeedbackDraft Draft(string description = "Dictation into the terminal loses the first word.") => new(
        FeedbackPostType.BugReport, "First word lost", description, "", "", false, false,
        "Dictate into a terminal", "All words", "First word missing", "Windows 11", "none", null, "key-1");

    [Fact]
    public async Task Submission_posts_the_built_json_with_its_idempotency_key()
    {
        using var server = new LocalJsonServer(_ => (201, "{\"requestId\":\"req-1\"}"));
        var service = new FeedbackSubmissionService(new HttpClient(), new FeedbackBackendConfiguration(server.BaseAddress));
        var draft = Draft();

        var result = await service.SubmitGuestFeedbackAsync(draft, CancellationToken.None);

        Assert.True(result.IsSuccess);
        var request = Assert.Single(server.Requests);
        Assert.Equal(("POST", "/api/products/lorsabex/feedback"), (request.Method, request.Path));
        Assert.Equal(FeedbackSubmissionService.BuildRequestJson(draft), request.Body);
        Assert.Contains("\"type\":\"bug_report\"", request.Body);
        Assert.Equal("key-1", request.IdempotencyKey);
    }

    [Fact]
    public async Task Submission_error_reply_is_surfaced_with_its_field()
    {
        using var server = new LocalJsonServer(_ => (422,
            "{\"error\":{\"code\":\"VALIDATION_FAILED\",\"message\":\"Title is too short.\",\"field\":\"title\"},\"requestId\":\"req-2\"}"));
        var service = new FeedbackSubmissionService(new HttpClient(), new FeedbackBackendConfiguration(server.BaseAddress));

        var result = await service.SubmitGuestFeedbackAsync(Draft(), CancellationToken.None);

        Assert.Equal(new FeedbackSubmissionResult(false, "VALIDATION_FAILED", "Title is too short.", "title", "req-2"), result);
    }

    [Fact]
    public async Task Oversized_draft_is_refused_before_sending()
    {
        using var server = new LocalJsonServer(_ => (201, "{}"));
        var service = new FeedbackSubmissionService(new HttpClient(), new FeedbackBackendConfiguration(server.BaseAddress));

        var result = await service.SubmitGuestFeedbackAsync(Draft(new string('x', 33_000)), CancellationToken.None);

        Assert.False(result.IsSuccess);
        Assert.Equal("PAYLOAD_TOO_LARGE", result.ErrorCode);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task Board_listing_reads_posts_for_the_filters_asked()
    {
        using var server = new LocalJsonServer(_ => (200,
            "{\"items\":[{\"id\":\"p1\",\"slug\":\"offline-mode\",\"title\":\"Offline mode\",\"description\":\"Work without network\",\"boardName\":\"Features\",\"authorLabel\":\"Ada Lovelace\",\"workflowStatus\":\"in_progress\",\"voteCount\":12,\"commentCount\":3}],\"nextCursor\":\"c2\"}"));
        var api = new FeedbackRoadmapUpdatesApi(new HttpClient(), new FeedbackBackendConfiguration(server.BaseAddress));

        var result = await api.ListFeedbackAsync("lorsabex", "feature-requests", "planned", null, "top", null, 30, CancellationToken.None);

        Assert.Equal("/api/products/lorsabex/feedback?board=feature-requests&status=planned&sort=top&limit=30", Assert.Single(server.Requests).Path);
        var post = Assert.Single(result.Items);
        Assert.Equal(("Offline mode", 12, "In Progress", "AL"), (post.Title, post.VoteCount, post.WorkflowStatusLabel, post.AuthorInitial));
        Assert.Equal("c2", result.NextCursor);
    }
}
