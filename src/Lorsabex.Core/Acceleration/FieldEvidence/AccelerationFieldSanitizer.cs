/*
 * Pairs the sanitized field-evidence text with the report produced while sanitizing it.
 */
namespace Lorsabex.Core.Acceleration.FieldEvidence
{
    public sealed record AccelerationFieldSanitizationResult(string SanitizedContent, AccelerationFieldSanitizerReport Report);
}
