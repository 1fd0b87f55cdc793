/*
 * Text, insertion mode and operation id are required at creation, while session id and expected
 * target may stay null.
 */
namespace Lorsabex.Core.Output;

public sealed record OutputInsertionRequest
{
    public required string Text { get; init; }
    public required InsertionMode InsertionMode { get; init; }
    public required string OperationId { get; init; }
    public string? SessionId { get; init; }
    public OutputTargetBinding? ExpectedTarget { get; init; }
}
