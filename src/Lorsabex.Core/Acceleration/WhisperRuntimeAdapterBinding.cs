/*
 * A runtime adapter diagnostic is accepted for selection when no GPU ordinal is given, or when its
 * binding outcome is Confirmed.
 */
namespace Lorsabex.Core.Acceleration;

public static class WhisperRuntimeAdapterBindingPolicy
{
    public static bool IsAcceptedForSelection(int? signedGpuOrdinal, WhisperRuntimeAdapterDiagnostic diagnostic)
        => signedGpuOrdinal is null || diagnostic.BindingOutcome == WhisperRuntimeAdapterBindingOutcome.Confirmed;
}
