// Stand-in for the maker's servers, which cannot be had here: the feedback portal API (LORSABEX_FEEDBACK_API_URL), the
// app-control policy (LORSABEX_APP_CONTROL_URL), the acceleration field-evidence upload (LORSABEX_FIELD_EVIDENCE_URL),
// the model mirror (LORSABEX_MODEL_BASE_URL) and the telemetry collector (LORSABEX_TELEMETRY_URL). Written from the app's
// callers (FeedbackSubmissionService, FeedbackRoadmapUpdatesApi, AppControlService, AccelerationFieldEvidenceUploader,
// ModelInstallService, TelemetryService): only the endpoints and fields they use. Posts, votes, comments, uploads and
// telemetry events live in memory; nothing is preset.
// Files, read on each request: --policy FILE (default app-control-policy.json) is served as is, 404 when absent, so the
// app's own cached/bundled policy decides; the stand-in decides no status and grants nothing. --updates FILE (default
// product-updates.json) holds a JSON array of product updates, none when absent. --models DIR is served as
// <engineId>/<id>/<version>/<file>. Relative paths are taken from the current directory (`dotnet run` starts it in this folder).
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var policyPath = Path.GetFullPath(app.Configuration["policy"] ?? "app-control-policy.json");
var updatesPath = Path.GetFullPath(app.Configuration["updates"] ?? "product-updates.json");
var modelsRoot = app.Configuration["models"] is { } models ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(models)) : null;
app.Logger.LogInformation("Policy file {Policy}, updates file {Updates}, models folder {Models}", policyPath, updatesPath, modelsRoot ?? "(none)");

var gate = new object();
var posts = new List<Post>();
var comments = new List<Comment>();
var submissionReplies = new Dictionary<string, string>();
var uploadSessions = new Dictionary<string, (string Token, string Sha256)>();
var receipts = new Dictionary<string, Receipt>();
var telemetryEvents = new List<TelemetryEvent>();

// Feedback portal: the app resolves these paths below LORSABEX_FEEDBACK_API_URL.
var api = app.MapGroup("/api");

api.MapPost("/products/{product}/feedback", (string product, Submission submission, HttpRequest request) =>
{
    var key = request.Headers["Idempotency-Key"].ToString();
    var missing = submission.Type is not ("feature_request" or "bug_report") ? ("type", "Type must be feature_request or bug_report.")
        : string.IsNullOrWhiteSpace(submission.Title) ? ("title", "Title is required.")
        : string.IsNullOrWhiteSpace(submission.Description) ? ("description", "Description is required.")
        : submission.RecognitionOptIn && string.IsNullOrWhiteSpace(submission.GuestName) ? ("guestName", "Name is required when recognition is enabled.")
        : submission.RecognitionOptIn && string.IsNullOrWhiteSpace(submission.GuestEmail) ? ("guestEmail", "Email is required when recognition is enabled.")
        : default((string Field, string Message)?);
    if (missing is { } invalid)
    {
        return Error(422, "VALIDATION_FAILED", invalid.Message, invalid.Field);
    }

    lock (gate)
    {
        if (key.Length > 0 && submissionReplies.TryGetValue(key, out var earlierRequestId))
        {
            return Results.Json(new { requestId = earlierRequestId }, statusCode: 201);
        }

        var isBug = submission.Type == "bug_report";
        var baseSlug = Regex.Replace(submission.Title!.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-') is { Length: > 0 } words ? words : "post";
        var slug = baseSlug;
        for (var n = 2; posts.Any(post => post.Product == product && post.Slug == slug); n++)
        {
            slug = $"{baseSlug}-{n}";
        }

        var now = DateTimeOffset.UtcNow;
        posts.Add(new Post(Guid.NewGuid().ToString("N"), product, slug, isBug ? "bug-reports" : "feature-requests",
            isBug ? "Bug reports" : "Feature requests", submission.Title!.Trim(), submission.Description!.Trim(),
            submission.PublicAttributionConsent && !string.IsNullOrWhiteSpace(submission.GuestName) ? submission.GuestName.Trim() : "Guest", now)
        { UpdatedAt = now });
        var requestId = Guid.NewGuid().ToString();
        if (key.Length > 0)
        {
            submissionReplies[key] = requestId;
        }

        return Results.Json(new { requestId }, statusCode: 201);
    }
});

api.MapGet("/products/{product}/feedback", (HttpContext context, string product, string? board, string? status, string? search,
    string? sort, string? cursor, int? limit) =>
{
    lock (gate)
    {
        var found = posts.Where(post => post.Product == product
            && (board is null || post.Board == board)
            && (status is null || post.WorkflowStatus == status)
            && (search is null || post.Title.Contains(search, StringComparison.OrdinalIgnoreCase)
                || post.Description.Contains(search, StringComparison.OrdinalIgnoreCase)));
        found = sort switch
        {
            "newest" => found.OrderByDescending(post => post.RequestedAt),
            "updated" => found.OrderByDescending(post => post.UpdatedAt),
            "comments" => found.OrderByDescending(post => comments.Count(comment => comment.PostId == post.Id)),
            _ => found.OrderByDescending(post => post.Voters.Count).ThenByDescending(post => post.RequestedAt),
        };
        return Page(found.Select(post => View(post, context)).ToList(), cursor, Math.Clamp(limit ?? 30, 1, 100));
    }
});

api.MapGet("/products/{product}/feedback/{slug}", (HttpContext context, string product, string slug) =>
{
    lock (gate)
    {
        return posts.Find(post => post.Product == product && post.Slug == slug) is { } post
            ? Results.Ok(View(post, context))
            : Error(404, "NOT_FOUND", "No such feedback post.");
    }
});

api.MapPost("/feedback/{id}/votes", (HttpContext context, string id) =>
{
    lock (gate)
    {
        if (posts.Find(post => post.Id == id) is not { } post)
        {
            return Error(404, "NOT_FOUND", "No such feedback post.");
        }

        post.Voters.Add(Viewer(context));
        return Results.Ok(new { voteCount = post.Voters.Count, viewerHasVoted = true });
    }
});

api.MapGet("/feedback/{id}/comments", (string id, string? cursor) =>
{
    lock (gate)
    {
        return Page(comments.Where(comment => comment.PostId == id).Select(CommentView).ToList(), cursor, 50);
    }
});

api.MapPost("/feedback/{id}/comments", (string id, CommentInput input) =>
{
    if (CheckComment(input) is { } invalid)
    {
        return invalid;
    }

    lock (gate)
    {
        if (posts.Find(post => post.Id == id) is not { } post)
        {
            return Error(404, "NOT_FOUND", "No such feedback post.");
        }

        var comment = new Comment(Guid.NewGuid().ToString("N"), id, input.IsAnonymous, DateTimeOffset.UtcNow,
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32)))
        { Body = input.Body!.Trim(), AuthorLabel = input.IsAnonymous ? "Anonymous" : input.AuthorLabel!.Trim() };
        comments.Add(comment);
        post.UpdatedAt = comment.CreatedAt;
        return Results.Json(new { comment = CommentView(comment), editToken = comment.EditToken }, statusCode: 201);
    }
});

api.MapPatch("/comments/{id}", (string id, CommentInput input, HttpRequest request) =>
{
    lock (gate)
    {
        var comment = comments.Find(candidate => candidate.Id == id);
        if (RefuseEdit(comment, request) is { } refused)
        {
            return refused;
        }

        if (CheckComment(input with { IsAnonymous = comment!.IsAnonymous }) is { } invalid)
        {
            return invalid;
        }

        comment.Body = input.Body!.Trim();
        comment.AuthorLabel = comment.IsAnonymous ? comment.AuthorLabel : input.AuthorLabel!.Trim();
        return Results.Ok(CommentView(comment));
    }
});

api.MapDelete("/comments/{id}", (string id, HttpRequest request) =>
{
    lock (gate)
    {
        var comment = comments.Find(candidate => candidate.Id == id);
        if (RefuseEdit(comment, request) is { } refused)
        {
            return refused;
        }

        comments.Remove(comment!);
        return Results.NoContent();
    }
});

api.MapGet("/products/{product}/roadmap", (HttpContext context, string product) =>
{
    lock (gate)
    {
        return Results.Ok(posts.Where(post => post.Product == product)
            .GroupBy(post => post.WorkflowStatus)
            .Select(group => new
            {
                status = group.Key,
                title = string.Join(' ', group.Key.Split('_').Select(word => char.ToUpperInvariant(word[0]) + word[1..])),
                items = group.OrderByDescending(post => post.Voters.Count).Select(post => View(post, context)).ToList(),
            })
            .ToList());
    }
});

api.MapGet("/products/{product}/updates", (string? cursor) =>
    Page(ReadUpdates().OrderByDescending(update => DateTimeOffset.TryParse(update["publishedAt"]?.ToString(), out var at) ? at : default)
        .Select(update => (object)update).ToList(), cursor, 10));

api.MapGet("/products/{product}/updates/{slug}", (string slug) =>
    ReadUpdates().FirstOrDefault(update => update["slug"]?.ToString() == slug) is { } found
        ? Results.Ok(found)
        : Error(404, "NOT_FOUND", "No such product update."));

// App-control policy: LORSABEX_APP_CONTROL_URL is this address; the app adds ?version=&context=, which decide nothing here.
app.MapGet("/app-control/policy", () =>
    File.Exists(policyPath) ? Results.Bytes(File.ReadAllBytes(policyPath), "application/json") : Results.NotFound());

// Field-evidence upload: LORSABEX_FIELD_EVIDENCE_URL is the uploads address; receipts sit beside it.
app.MapPost("/field-evidence/uploads", (UploadMetadata metadata, HttpRequest request) =>
{
    if (string.IsNullOrWhiteSpace(metadata.SubmissionId) || string.IsNullOrWhiteSpace(metadata.Sha256))
    {
        return Results.BadRequest();
    }

    lock (gate)
    {
        if (receipts.TryGetValue(metadata.SubmissionId, out var receipt) && receipt.BundleSha256 == metadata.Sha256)
        {
            return Results.Ok(new { alreadyUploaded = true, receipt });
        }

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        uploadSessions[metadata.SubmissionId] = (token, metadata.Sha256);
        return Results.Ok(new
        {
            uploadUrl = $"{request.Scheme}://{request.Host}{request.PathBase}/field-evidence/uploads/{Uri.EscapeDataString(metadata.SubmissionId)}",
            uploadToken = token,
        });
    }
});

app.MapPut("/field-evidence/uploads/{submissionId}", async (string submissionId, HttpRequest request) =>
{
    using var received = new MemoryStream();
    await request.Body.CopyToAsync(received);
    var sha256 = Convert.ToHexString(SHA256.HashData(received.ToArray())).ToLowerInvariant();
    lock (gate)
    {
        if (!uploadSessions.TryGetValue(submissionId, out var session) || request.Headers.Authorization != "Bearer " + session.Token)
        {
            return Results.Unauthorized();
        }

        var matches = sha256 == session.Sha256;
        var receipt = new Receipt(1, submissionId, matches ? "completed" : "completed_invalid", DateTimeOffset.UtcNow, sha256,
            matches ? "verified" : "sha256_mismatch");
        receipts[submissionId] = receipt;
        return Results.Ok(receipt);
    }
});

app.MapGet("/field-evidence/receipts/{submissionId}", (string submissionId) =>
{
    lock (gate)
    {
        return receipts.TryGetValue(submissionId, out var receipt) ? Results.Ok(receipt) : Results.NotFound();
    }
});

// Model mirror: LORSABEX_MODEL_BASE_URL is /models; files come from the --models folder.
app.MapGet("/models/{engineId}/{id}/{version}/{file}", (string engineId, string id, string version, string file) =>
{
    var path = modelsRoot is null ? null : Path.GetFullPath(Path.Combine(modelsRoot, engineId, id, version, file));
    return path is not null && path.StartsWith(modelsRoot + Path.DirectorySeparatorChar) && File.Exists(path)
        ? Results.File(path, "application/octet-stream")
        : Results.NotFound();
});

// Telemetry collector: LORSABEX_TELEMETRY_URL is this address; the app posts its queued events as one JSON array.
app.MapPost("/telemetry/events", (TelemetryEvent[]? events) =>
{
    if (events is null || events.Any(e => string.IsNullOrWhiteSpace(e.Name)))
    {
        return Results.BadRequest();
    }

    lock (gate)
    {
        telemetryEvents.AddRange(events);
        return Results.Accepted(value: new { accepted = events.Length, stored = telemetryEvents.Count });
    }
});

app.Run();

IResult Error(int status, string code, string message, string? field = null) =>
    Results.Json(new { error = new { code, message, field }, requestId = Guid.NewGuid().ToString() }, statusCode: status);

IResult Page(List<object> items, string? cursor, int size)
{
    var start = int.TryParse(cursor, out var offset) ? Math.Max(offset, 0) : 0;
    return Results.Ok(new
    {
        items = items.Skip(start).Take(size),
        nextCursor = start + size < items.Count ? (start + size).ToString() : null,
    });
}

string Viewer(HttpContext context) => context.Connection.RemoteIpAddress?.ToString() ?? string.Empty;

object View(Post post, HttpContext context) => new
{
    post.Id,
    post.Slug,
    post.Title,
    post.Description,
    excerpt = post.Description.Length > 200 ? post.Description[..200] + "…" : post.Description,
    post.BoardName,
    post.AuthorLabel,
    post.WorkflowStatus,
    voteCount = post.Voters.Count,
    commentCount = comments.Count(comment => comment.PostId == post.Id),
    post.RequestedAt,
    post.UpdatedAt,
    viewerHasVoted = post.Voters.Contains(Viewer(context)),
};

object CommentView(Comment comment) => new { comment.Id, comment.Body, comment.AuthorLabel, comment.CreatedAt, comment.IsAnonymous };

IResult? CheckComment(CommentInput input) =>
    string.IsNullOrWhiteSpace(input.Body) || input.Body.Trim().Length > 2000
        ? Error(422, "VALIDATION_FAILED", "Enter a comment of up to 2,000 characters.", "body")
        : !input.IsAnonymous && (string.IsNullOrWhiteSpace(input.AuthorLabel) || input.AuthorLabel.Trim().Length > 120)
            ? Error(422, "VALIDATION_FAILED", "Enter a name of up to 120 characters.", "authorLabel")
            : null;

IResult? RefuseEdit(Comment? comment, HttpRequest request) =>
    comment is null ? Error(404, "NOT_FOUND", "No such comment.")
        : request.Headers["X-Edit-Token"] != comment.EditToken ? Error(403, "FORBIDDEN", "The edit token does not match this comment.")
        : null;

List<JsonObject> ReadUpdates() =>
    File.Exists(updatesPath) && JsonNode.Parse(File.ReadAllText(updatesPath)) is JsonArray updates ? updates.OfType<JsonObject>().ToList() : [];

record Submission(string? Type, string? Title, string? Description, string? GuestName, string? GuestEmail,
    bool RecognitionOptIn, bool PublicAttributionConsent);

record Post(string Id, string Product, string Slug, string Board, string BoardName, string Title, string Description,
    string AuthorLabel, DateTimeOffset RequestedAt)
{
    public string WorkflowStatus { get; } = "reviewing";
    public DateTimeOffset UpdatedAt { get; set; }
    public HashSet<string> Voters { get; } = [];
}

record CommentInput(string? AuthorLabel, string? Body, bool IsAnonymous);

record Comment(string Id, string PostId, bool IsAnonymous, DateTimeOffset CreatedAt, string EditToken)
{
    public string Body { get; set; } = string.Empty;
    public string AuthorLabel { get; set; } = string.Empty;
}

record UploadMetadata(string? SubmissionId, string? Sha256);

record Receipt(int SchemaVersion, string SubmissionId, string Status, DateTimeOffset ReceivedAtUtc, string BundleSha256,
    string StorageVerificationState);

record TelemetryEvent(string? Name, DateTimeOffset TimestampUtc, Dictionary<string, string>? Properties, Dictionary<string, double>? Metrics);
