/*
 * Holds display data for feedback board posts, their comments and roadmap columns, as records and
 * one change-notifying view model. FeedbackComment cleans up author data once, in its constructor:
 * a comment marked anonymous by flag or by label loses its official status, avatar, role, identity
 * kind and tooltip. Avatar URLs survive only when absolute HTTPS without user info. Identity
 * gathers the comment's author fields into a CommentIdentity record. RoadmapColumn turns its
 * status string into a stage number and label.
 */
using Lorsabex.App.Windows.ViewModels;

namespace Lorsabex.App.Windows.Services.Feedback;

public sealed record FeedbackBoardPost(
    string Id,
    string Slug,
    string Title,
    string Description,
    string? Excerpt,
    string BoardName,
    string AuthorLabel,
    string? WorkflowStatus,
    int VoteCount,
    int CommentCount,
    DateTimeOffset? RequestedAt,
    DateTimeOffset? UpdatedAt,
    bool ViewerHasVoted = false)
{
    public string AuthorInitial => FeedbackAuthorInitials.FromLabel(AuthorLabel);

    public string WorkflowStatusLabel => FeedbackWorkflowStatusLabels.FromValue(WorkflowStatus);

    /// <summary>
    /// Not a positional parameter, so it keeps the enum's default unless set in an object
    /// initializer or with-expression.
    /// </summary>
    public FeedbackVoteTier VoteTier { get; init; }
}

public sealed class FeedbackComment : ViewModelBase
{
    private const string AnonymousAuthorLabel = "Anonymous";

    private string _body;
    private string _authorLabel;
    private bool _isEditing;
    private bool _hasAuthorAvatarImage;

    public FeedbackComment(
        string id,
        string body,
        string authorLabel,
        bool isOfficial,
        DateTimeOffset? createdAt,
        bool isEditable = false,
        string? authorAvatarUrl = null,
        string? authorRole = null,
        string? officialIdentityKind = null,
        string? verifiedTooltip = null,
        bool isAnonymous = false)
    {
        Id = id;
        _body = body;
        // Either source makes the comment anonymous; for example, a label of " anonymous " does so
        // even when isAnonymous is false.
        IsAnonymous = isAnonymous || IsAnonymousAuthorLabel(authorLabel);
        _authorLabel = IsAnonymous ? AnonymousAuthorLabel : authorLabel;
        // Anonymity wins over the official flag, so an anonymous comment is never official.
        IsOfficial = !IsAnonymous && isOfficial;
        CreatedAt = createdAt;
        IsEditable = isEditable;
        AuthorAvatarUrl = IsAnonymous ? null : NormalizeAvatarUrl(authorAvatarUrl);
        AuthorRole = IsAnonymous || string.IsNullOrWhiteSpace(authorRole) ? null : authorRole.Trim();
        OfficialIdentityKind = IsAnonymous ? null : NormalizeOfficialIdentityKind(officialIdentityKind);
        VerifiedTooltip = IsAnonymous || string.IsNullOrWhiteSpace(verifiedTooltip) ? null : verifiedTooltip.Trim();
        // True only when a normalized avatar URL survived; MarkAuthorAvatarUnavailable can turn it
        // off, and no member here turns it back on.
        _hasAuthorAvatarImage = AuthorAvatarUrl is not null;
    }

    public string Id { get; }

    public string Body
    {
        get => _body;
        set => SetProperty(ref _body, value);
    }

    public string AuthorLabel
    {
        get => IsAnonymous ? AnonymousAuthorLabel : _authorLabel;
        set
        {
            // Writes to an anonymous comment are dropped, so the label stays fixed at the
            // anonymous text.
            if (IsAnonymous)
            {
                return;
            }

            if (SetProperty(ref _authorLabel, value))
            {
                // AuthorInitial derives from AuthorLabel, so it is re-announced only when the
                // label actually changed.
                OnPropertyChanged(nameof(AuthorInitial));
            }
        }
    }

    public bool IsOfficial { get; }

    public DateTimeOffset? CreatedAt { get; }

    public bool IsEditable { get; }

    public bool IsAnonymous { get; }

    public string? AuthorAvatarUrl { get; }

    public string? AuthorRole { get; }

    public string? OfficialIdentityKind { get; }

    public string? VerifiedTooltip { get; }

    public bool HasAuthorAvatarImage
    {
        get => _hasAuthorAvatarImage;
        private set => SetProperty(ref _hasAuthorAvatarImage, value);
    }

    public bool IsEditing
    {
        get => _isEditing;
        set => SetProperty(ref _isEditing, value);
    }

    public string AuthorInitial => FeedbackAuthorInitials.FromLabel(AuthorLabel);

    /// <summary>
    /// Rebuilt on every read; AuthorAvatarUrl already passed absolute parsing, so the Uri is
    /// re-derived from it.
    /// </summary>
    public CommentIdentity Identity => new(
        IsOfficial,
        AuthorLabel,
        AuthorRole,
        AuthorAvatarUrl is not null && Uri.TryCreate(AuthorAvatarUrl, UriKind.Absolute, out var avatarUri)
            ? avatarUri
            : null,
        OfficialIdentityKind,
        VerifiedTooltip);

    /// <summary>
    /// Clears only the flag; AuthorAvatarUrl and Identity still carry the URL.
    /// </summary>
    public void MarkAuthorAvatarUnavailable() => HasAuthorAvatarImage = false;

    private static string? NormalizeAvatarUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The trimmed value must parse as absolute, use the https scheme and have empty user info;
        // an http URL or one with a user name returns null, otherwise the canonical AbsoluteUri is
        // kept.
        return Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps &&
            string.IsNullOrEmpty(uri.UserInfo)
            ? uri.AbsoluteUri
            : null;
    }

    private static string? NormalizeOfficialIdentityKind(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        // Matching ignores case and surrounding spaces, so " Brand " becomes "brand"; any other
        // value, including null, becomes null.
        return normalized is "brand" or "team_member" or "anonymous_team"
            ? value!.Trim().ToLowerInvariant()
            : null;
    }

    private static bool IsAnonymousAuthorLabel(string? authorLabel) =>
        string.Equals(authorLabel?.Trim(), AnonymousAuthorLabel, StringComparison.OrdinalIgnoreCase);
}

public sealed record CommentIdentity(
    bool IsOfficial,
    string AuthorLabel,
    string? AuthorRole,
    Uri? AuthorAvatarUri,
    string? OfficialIdentityKind,
    string? VerifiedTooltip);

public sealed record RoadmapColumn(
    string Status,
    string Title,
    string? Description,
    IReadOnlyList<FeedbackBoardPost> Items)
{
    public bool IsEmpty => Items.Count == 0;

    /// <summary>
    /// The switch is case-sensitive, so any other status, including "Planned", gives 0 here and an
    /// empty label below.
    /// </summary>
    public int StageNumber => Status switch
    {
        "planned" => 1,
        "in_progress" => 2,
        "completed" => 3,
        _ => 0
    };

    public string StageIconLabel => Status switch
    {
        "planned" => "1",
        "in_progress" => "2",
        "completed" => "3",
        _ => string.Empty
    };
}
