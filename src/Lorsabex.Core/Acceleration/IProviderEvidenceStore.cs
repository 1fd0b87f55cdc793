using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.Core.Acceleration;

/// <summary>
/// Stores provider evidence by complete identity key. It must not infer one complete
/// validation from another and must treat corrupt/missing/mismatched records as absent.
/// </summary>
public interface IProviderEvidenceStore
{
    Task SaveValidationAsync(
        ProviderEvidenceScope scope,
        ProviderValidationResult result,
        CancellationToken ct = default);

    /// <summary>
    /// Takes no scope parameter, unlike SaveValidationAsync, yet LoadBenchmarkAsync still loads by
    /// scope.
    /// </summary>
    Task SaveBenchmarkAsync(
        ProviderBenchmarkResult result,
        CancellationToken ct = default);

    /// <summary>
    /// Null means absent; under the contract above, corrupt or mismatched records also come back as
    /// null.
    /// </summary>
    Task<ProviderValidationResult?> LoadValidationAsync(
        ProviderEvidenceScope scope,
        CancellationToken ct = default);

    Task<ProviderBenchmarkResult?> LoadBenchmarkAsync(
        ProviderEvidenceScope scope,
        CancellationToken ct = default);
}

/// <summary>
/// Family qualifications use their own scope type and, unlike provider evidence, can be explicitly
/// invalidated.
/// </summary>
public interface IProviderFamilyQualificationStore
{
    Task SaveFamilyQualificationAsync(
        ProviderFamilyEvidenceScope scope,
        ProviderFamilyQualification qualification,
        CancellationToken ct = default);

    Task<ProviderFamilyQualification?> LoadFamilyQualificationAsync(
        ProviderFamilyEvidenceScope scope,
        CancellationToken ct = default);

    Task InvalidateFamilyQualificationAsync(
        ProviderFamilyEvidenceScope scope,
        CancellationToken ct = default);
}
