/*
 * Carries one snapshot of what the dictation overlay should show: its state, interim or final
 * transcript, audio level, provider, error, undo offer, an optional action button and status text.
 * It uses an explicit constructor and Deconstruct in place of a positional parameter list but
 * behaves the same way. Values are set at construction or through with-expressions, and only State
 * is required.
 */
using System.Windows;
using System.Windows.Controls;
using Lorsabex.Core.Platform;

namespace Lorsabex.App.Windows.Services;

public record OverlayUpdate // One immutable UI-facing overlay update
{
    /// <summary>
    /// Every argument except State is optional, so callers pass State plus only the named arguments
    /// that matter for that state and leave the rest null or false.
    /// </summary>
    public OverlayUpdate(
        OverlayState State,
        string? InterimText = null,
        string? FinalText = null,
        float? AudioLevel = null,
        string? ProviderId = null,
        string? ErrorMessage = null,
        bool CanUndo = false,
        Func<Task<bool>>? UndoAction = null,
        TimeSpan? UndoWindowDuration = null,
        DateTimeOffset? UndoExpiresAt = null,
        string? ActionLabel = null,
        Func<Task>? Action = null,
        string? StatusText = null)
    {
        this.State = State;
        this.InterimText = InterimText;
        this.FinalText = FinalText;
        this.AudioLevel = AudioLevel;
        this.ProviderId = ProviderId;
        this.ErrorMessage = ErrorMessage;
        this.CanUndo = CanUndo;
        // Nothing ties CanUndo to UndoAction or to the two undo timing values, so a consumer has
        // to check each of them separately.
        this.UndoAction = UndoAction;
        this.UndoWindowDuration = UndoWindowDuration;
        this.UndoExpiresAt = UndoExpiresAt;
        this.ActionLabel = ActionLabel;
        this.Action = Action;
        this.StatusText = StatusText;
    }

    /// <summary>
    /// The properties are init-only, so an update never changes after creation. A changed update is
    /// made with a with-expression, which copies every other property.
    /// </summary>
    public OverlayState State { get; init; }

    public string? InterimText { get; init; }

    public string? FinalText { get; init; }

    public float? AudioLevel { get; init; }

    public string? ProviderId { get; init; }

    public string? ErrorMessage { get; init; }

    public bool CanUndo { get; init; }

    public Func<Task<bool>>? UndoAction { get; init; }

    public TimeSpan? UndoWindowDuration { get; init; }

    public DateTimeOffset? UndoExpiresAt { get; init; }

    public string? ActionLabel { get; init; }

    public Func<Task>? Action { get; init; }

    public string? StatusText { get; init; }

    /// <summary>
    /// The outputs follow the constructor's parameter order, so deconstruction such as var (state,
    /// interim, ...) = update must list all thirteen values in that order.
    /// </summary>
    public void Deconstruct(
        out OverlayState State,
        out string? InterimText,
        out string? FinalText,
        out float? AudioLevel,
        out string? ProviderId,
        out string? ErrorMessage,
        out bool CanUndo,
        out Func<Task<bool>>? UndoAction,
        out TimeSpan? UndoWindowDuration,
        out DateTimeOffset? UndoExpiresAt,
        out string? ActionLabel,
        out Func<Task>? Action,
        out string? StatusText)
    {
        State = this.State;
        InterimText = this.InterimText;
        FinalText = this.FinalText;
        AudioLevel = this.AudioLevel;
        ProviderId = this.ProviderId;
        ErrorMessage = this.ErrorMessage;
        CanUndo = this.CanUndo;
        UndoAction = this.UndoAction;
        UndoWindowDuration = this.UndoWindowDuration;
        UndoExpiresAt = this.UndoExpiresAt;
        ActionLabel = this.ActionLabel;
        Action = this.Action;
        StatusText = this.StatusText;
    }
}
