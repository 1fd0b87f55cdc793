/*
 * Defines the result records and the API contract for reading feedback posts, comments, roadmap
 * columns and product updates, with list calls paged by an opaque cursor string. The vote and
 * comment create, update and delete members have default bodies that return faulted tasks carrying
 * NotSupportedException, so an implementation overrides only the writes it supports. Two helpers
 * turn an author label into display initials and a workflow status value into a display label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.App.Windows.Services.Feedback;

public sealed record ProductUpdate(
    string Id,
    string Slug,
    string Title,
    string Summary,
    string Body,
    string Version,
    DateTimeOffset? PublishedAt,
    IReadOnlyList<FeedbackBoardPost> RelatedFeedback);

public sealed record FeedbackListResult(
    IReadOnlyList<FeedbackBoardPost> Items,
    string? NextCursor = null);

public sealed record CommentsListResult(
    IReadOnlyList<FeedbackComment> Items,
    string? NextCursor = null);

public sealed record UpdatesListResult(
    IReadOnlyList<ProductUpdate> Items,
    string? NextCursor = null,
    string? PreviousCursor = null);

public sealed record FeedbackVoteResult(
    int VoteCount,
    bool ViewerHasVoted);

/// <summary>
/// The EditToken returned here is the value that UpdateCommentAsync and DeleteCommentAsync take as
/// their editToken argument.
/// </summary>
public sealed record FeedbackCommentCreateResult(
    FeedbackComment Comment,
    string EditToken);

public interface IFeedbackRoadmapUpdatesApi
{
    Task<FeedbackListResult> ListFeedbackAsync(
        string productSlug,
        string? boardSlug,
        string? workflowStatus,
        string? search,
        string sort,
        string? cursor,
        int limit,
        CancellationToken cancellationToken);

    Task<FeedbackBoardPost> GetFeedbackAsync(
        string productSlug,
        string slug,
        CancellationToken cancellationToken);

    /// <summary>
    /// The default returns an already-faulted task instead of throwing, so the
    /// NotSupportedException surfaces when the caller awaits the task, not at the call itself.
    /// </summary>
    Task<FeedbackVoteResult> VoteAsync(
        string postId,
        CancellationToken cancellationToken)
        => Task.FromException<FeedbackVoteResult>(new NotSupportedException("Voting is unavailable."));

    Task<CommentsListResult> ListCommentsAsync(
        string postId,
        string? cursor,
        CancellationToken cancellationToken);

    Task<FeedbackCommentCreateResult> CreateCommentAsync(
        string postId,
        string authorLabel,
        string body,
        bool isAnonymous,
        CancellationToken cancellationToken)
        => Task.FromException<FeedbackCommentCreateResult>(new NotSupportedException("Commenting is unavailable."));

    Task<FeedbackComment> UpdateCommentAsync(
        string commentId,
        string authorLabel,
        string body,
        string editToken,
        CancellationToken cancellationToken)
        => Task.FromException<FeedbackComment>(new NotSupportedException("Comment editing is unavailable."));

    Task DeleteCommentAsync(
        string commentId,
        string editToken,
        CancellationToken cancellationToken)
        => Task.FromException(new NotSupportedException("Comment deletion is unavailable."));

    Task<IReadOnlyList<RoadmapColumn>> GetRoadmapAsync(
        string productSlug,
        CancellationToken cancellationToken);

    Task<UpdatesListResult> ListUpdatesAsync(
        string productSlug,
        string? cursor,
        CancellationToken cancellationToken);

    Task<ProductUpdate> GetUpdateAsync(
        string productSlug,
        string slug,
        CancellationToken cancellationToken);
}

/// <summary>
/// Field names the input that the message refers to.
/// </summary>
public sealed class FeedbackValidationException : Exception
{
    public FeedbackValidationException(string field, string message) : base(message)
    {
        Field = field;
    }

    public string Field { get; }
}

internal static class FeedbackAuthorInitials
{
    /// <summary>
    /// Splits the label on spaces only, takes the first letter or digit of each piece, skips pieces
    /// that have none, and keeps two at most, upper-cased. Example: "  ada lovelace king" gives the
    /// pieces ada, lovelace and king, which give a, l and k, so the result is "AL". For "- bob",
    /// the dash piece is skipped and the result is "B". A null or blank label returns "G", and so
    /// does a label with no letters or digits. Tab-separated words stay one piece.
    /// </summary>
    public static string FromLabel(string? authorLabel)
    {
        if (string.IsNullOrWhiteSpace(authorLabel))
        {
            return "G";
        }

        var initials = authorLabel.Trim()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(FirstLetterOrDigit)
            .Where(initial => initial.HasValue)
            .Take(2)
            .Select(initial => char.ToUpperInvariant(initial!.Value))
            .ToArray();

        return initials.Length == 0 ? "G" : new string(initials);
    }

    private static char? FirstLetterOrDigit(string value)
    {
        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                return character;
            }
        }

        return null;
    }
}

internal static class FeedbackWorkflowStatusLabels
{
    /// <summary>
    /// Lower-cases the value and maps dashes and spaces to underscores before matching, so
    /// "In-Progress" and "in progress" both become "in_progress" and then "In Progress".
    /// "reviewing" folds into "Open". Values that are not known come back in their normalized form,
    /// not as given: "Won't Fix" returns "won't_fix".
    /// </summary>
    public static string FromValue(string? workflowStatus)
    {
        if (string.IsNullOrWhiteSpace(workflowStatus))
        {
            return "Open";
        }

        var normalized = workflowStatus.Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
        return normalized switch
        {
            "planned" => "Planned",
            "in_progress" => "In Progress",
            "completed" => "Completed",
            "open" or "reviewing" => "Open",
            _ => normalized,
        };
    }
}
