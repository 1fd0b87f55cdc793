using System.Windows;
using System.Windows.Controls;
using Lorsabex.App.Windows.Controls.ThinkingOrb;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core;

namespace Lorsabex.App.Windows.Controls;

/// <summary>
/// Hosts the voice sphere scene of the 3D overlay. The scene is drawn with the dot-field orb:
/// the visual state picks its motion and the voice features swell it. It reports "sceneReady"
/// once initialized; rendering stops while suspended.
/// </summary>
public sealed class VoiceSphere3DHost : ContentControl, IDisposable
{
    private readonly ThinkingOrb.ThinkingOrb _orb = new() { Width = 136, Height = 136, Theme = ThinkingOrbTheme.Dark };
    private VoiceSphere3DAudioFeatures _features = VoiceSphere3DAudioFeatures.Reset;
    private VoiceSphereVisualState _visualState = VoiceSphereVisualState.Listening;
    private bool _isInitialized;
    private bool _isDisposed;

    public VoiceSphere3DHost()
    {
        IsHitTestVisible = false;
        Content = _orb;
    }

    public event EventHandler<VoiceSphere3DEvent>? SceneEventReceived;

    public double InputLevel { get; set; }

    public bool IsListening { get; set; }

    public bool IsUserSpeaking { get; set; }

    public bool IsProcessing { get; set; }

    public bool IsReducedMotion { get; private set; }

    public Task InitializeAsync()
    {
        if (_isDisposed)
        {
            SceneEventReceived?.Invoke(this, new VoiceSphere3DEvent("sceneError", "DISPOSED", "The voice sphere host was disposed."));
            return Task.CompletedTask;
        }

        if (!_isInitialized)
        {
            _isInitialized = true;
            SceneEventReceived?.Invoke(this, new VoiceSphere3DEvent("sceneReady"));
        }

        return Task.CompletedTask;
    }

    public void TriggerAnimation(string animation, string preset)
    {
        _visualState = animation == "idle" ? VoiceSphereVisualState.Listening : _visualState;
        Render();
    }

    public Task<bool> SuspendRenderingAsync()
    {
        _orb.Visibility = Visibility.Collapsed;
        return Task.FromResult(true);
    }

    public void Resume()
    {
        if (!_isDisposed)
        {
            _orb.Visibility = Visibility.Visible;
        }
    }

    public void SetReducedMotion(bool isReducedMotion)
    {
        IsReducedMotion = isReducedMotion;
        Render();
    }

    public void SetVisualizationState(VoiceSphereVisualState state)
    {
        _visualState = state;
        Render();
    }

    public void SetAudioFeatures(DictationAudioFeatures features)
    {
        _features = new VoiceSphere3DAudioFeatures(
            features.Volume, features.Speed, features.Tonality, features.Activity, features.State, features.Peak, features.Enabled);
        Render();
    }

    public void ResetAudioFeatures()
    {
        _features = VoiceSphere3DAudioFeatures.Reset;
        Render();
    }

    public void ResetScene(bool animated)
    {
        _features = VoiceSphere3DAudioFeatures.Reset;
        _visualState = VoiceSphereVisualState.Listening;
        InputLevel = 0;
        Render();
    }

    public void Dispose()
    {
        _isDisposed = true;
        _orb.Visibility = Visibility.Collapsed;
        Content = null;
    }

    private void Render()
    {
        _orb.State = _visualState switch
        {
            VoiceSphereVisualState.Listening => ThinkingOrbState.Listening,
            VoiceSphereVisualState.Processing => ThinkingOrbState.Solving,
            _ => ThinkingOrbState.Shaping
        };

        var level = _features.Enabled ? _features.Volume : InputLevel;
        _orb.AudioLevel = IsReducedMotion || !IsListening ? 0 : level;
    }
}
