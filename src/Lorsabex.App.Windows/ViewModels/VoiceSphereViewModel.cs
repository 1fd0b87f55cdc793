/*
 * Holds the observable state of a voice indicator (input level, listening, speaking and processing
 * flags, and status text). It can copy that state into an immutable record and restore it from
 * one.
 */
namespace Lorsabex.App.Windows.ViewModels;

public sealed record VoiceSphereState(
    double InputLevel,
    bool IsListening,
    bool IsUserSpeaking,
    bool IsProcessing,
    string StatusText);

public sealed class VoiceSphereViewModel : ViewModelBase
{
    private double _inputLevel;
    private bool _isListening;
    private bool _isUserSpeaking;
    private bool _isProcessing;
    private string _statusText = "Idle";

    public double InputLevel
    {
        get => _inputLevel;
        // The value is clamped before comparison, so setting 1.4 stores 1 and raises no event if
        // the level is already 1.
        set => SetProperty(ref _inputLevel, Math.Clamp(value, 0d, 1d));
    }

    public bool IsListening
    {
        get => _isListening;
        set => SetProperty(ref _isListening, value);
    }

    public bool IsUserSpeaking
    {
        get => _isUserSpeaking;
        set => SetProperty(ref _isUserSpeaking, value);
    }

    public bool IsProcessing
    {
        get => _isProcessing;
        set => SetProperty(ref _isProcessing, value);
    }

    public string StatusText
    {
        get => _statusText;
        // Null, empty or whitespace text falls back to "Idle", matching the initial value.
        set => SetProperty(ref _statusText, string.IsNullOrWhiteSpace(value) ? "Idle" : value);
    }

    public VoiceSphereState Snapshot()
    {
        return new VoiceSphereState(InputLevel, IsListening, IsUserSpeaking, IsProcessing, StatusText);
    }

    /// <summary>
    /// Each value goes through its setter, so clamping and the Idle fallback apply, and only
    /// changed properties raise events.
    /// </summary>
    public void Apply(VoiceSphereState state)
    {
        InputLevel = state.InputLevel;
        IsListening = state.IsListening;
        IsUserSpeaking = state.IsUserSpeaking;
        IsProcessing = state.IsProcessing;
        StatusText = state.StatusText;
    }
}
