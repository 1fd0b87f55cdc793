using Lorsabex.Core.Output;

namespace Lorsabex.Core.Destinations;

/// <summary>Delivers prepared dictation output through the output router.</summary>
public sealed class OutputRouterDictationDeliveryCoordinator : IDictationDeliveryCoordinator
{
    private readonly IOutputRouter _outputRouter;

    public OutputRouterDictationDeliveryCoordinator(IOutputRouter outputRouter)
    {
        _outputRouter = outputRouter ?? throw new ArgumentNullException(nameof(outputRouter));
    }

    public Task<OutputDeliveryReceipt> DeliverAsync(
        PreparedDictationOutput output,
        InsertionMode insertionMode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(output);
        return _outputRouter.DeliverAsync(
            new OutputInsertionRequest
            {
                Text = output.InsertionText ?? string.Empty,
                InsertionMode = insertionMode,
                OperationId = Guid.NewGuid().ToString("N"),
                SessionId = output.Destination.Observation.SessionId
            },
            cancellationToken);
    }
}
