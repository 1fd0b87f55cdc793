using Lorsabex.Core;
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.ViewModels;

public sealed partial class MainViewModel
{
    private DictationSession? _dictationSession;
    private bool _isRecording;

    public bool IsRecording
    {
        get => _isRecording;
        private set => SetProperty(ref _isRecording, value);
    }

    /// <summary>Follows the state and errors of the session that now delivers dictation (a new one after a model switch).</summary>
    public void AttachToDictationSession(DictationSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (_dictationSession != null)
        {
            _dictationSession.StateChanged -= OnDictationStateChanged;
            _dictationSession.ErrorOccurred -= OnDictationErrorOccurred;
        }

        _dictationSession = session;
        session.StateChanged += OnDictationStateChanged;
        session.ErrorOccurred += OnDictationErrorOccurred;
    }

    private void OnDictationStateChanged(object? sender, DictationState state) =>
        IsRecording = state is DictationState.Starting or DictationState.Listening;

    private void OnDictationErrorOccurred(object? sender, DictationErrorEventArgs e)
    {
        IsRecording = false;
        if (!string.IsNullOrWhiteSpace(e.Message))
            Status = e.Message;
    }
}
