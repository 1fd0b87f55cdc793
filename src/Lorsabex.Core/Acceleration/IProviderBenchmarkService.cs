/*
 * Benchmarks a provider for a validation request and returns the result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.Core.Acceleration;

public interface IProviderBenchmarkService
{
    Task<ProviderBenchmarkResult> BenchmarkAsync(
        ProviderValidationRequest request,
        CancellationToken ct = default);
}
