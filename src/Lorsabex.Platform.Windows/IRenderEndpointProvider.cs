namespace Lorsabex.Platform.Windows;

/// <summary>
/// Abstraction over the Windows audio-endpoint API so platform-event handlers can
/// be unit-tested without a live Windows audio subsystem.
/// </summary>
internal interface IRenderEndpointProvider : IDisposable
{
    IReadOnlyList<IRenderEndpoint> EnumerateActiveRenderEndpoints();
}

/// <summary>Thin wrapper around a single render endpoint.</summary>
internal interface IRenderEndpoint : IDisposable
{
    string Id { get; }
    /// <summary>
    /// IsMuted is settable, so handlers can change an endpoint's mute state through this wrapper.
    /// </summary>
    bool IsMuted { get; set; }
}
