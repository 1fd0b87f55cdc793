/*
 * Lets an engine expose optional runtime details about its backend, which can be null.
 */
namespace Lorsabex.Core.Asr;

public interface IBackendRuntimeDetailsAware
{
    BackendRuntimeDetails? RuntimeDetails { get; }
}
