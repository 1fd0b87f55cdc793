namespace Lorsabex.App.Windows.Controls;

/// <summary>An event raised by the voice sphere scene: "sceneReady" or "sceneError" with its code and message.</summary>
public sealed record VoiceSphere3DEvent(string Type, string? Code = null, string? Message = null);
