namespace Lorsabex.App.Windows.Services.Feedback;

/// <summary>A guest feature request or bug report as the feedback form collected it.</summary>
public sealed record FeedbackDraft(
    FeedbackPostType Type,
    string Title,
    string Description,
    string GuestName,
    string GuestEmail,
    bool RecognitionOptIn,
    bool PublicAttributionConsent,
    string? StepsToReproduce,
    string? ExpectedResult,
    string? ActualResult,
    string? Environment,
    string? DiagnosticsRequestMode,
    string? DiagnosticsSummary,
    string IdempotencyKey);

/// <summary>Outcome of a submission; on failure the backend's error code, message, field key and request id.</summary>
public sealed record FeedbackSubmissionResult(
    bool IsSuccess,
    string? ErrorCode,
    string? ErrorMessage,
    string? ErrorField,
    string? RequestId);
