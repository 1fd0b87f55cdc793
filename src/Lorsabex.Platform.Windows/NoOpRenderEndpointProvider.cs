namespace Lorsabex.Platform.Windows;

internal sealed class NoOpRenderEndpointProvider : IRenderEndpointProvider
{
    public IReadOnlyList<IRenderEndpoint> EnumerateActiveRenderEndpoints()
        => Array.Empty<IRenderEndpoint>();

    public void Dispose() { }
}
