/*
 * Persists backend failure records per capability id and answers whether a capability should be
 * skipped. ShouldSkipAsync weighs failures against a cooldown window and a minimum failure count,
 * which defaults to one. GetRecentFailuresAsync caps its list at maxCount, and ClearAsync resets
 * one capability's record.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.Core.Acceleration
{
    public interface IBackendFailureStore
    {
        Task RecordFailureAsync(BackendFailureRecord failure, CancellationToken ct = default);

        Task<IReadOnlyList<BackendFailureRecord>> GetRecentFailuresAsync(
            string capabilityId, int maxCount, CancellationToken ct = default);

        Task<bool> ShouldSkipAsync(string capabilityId, TimeSpan cooldown, int minFailureCount = 1,
            CancellationToken ct = default);

        Task ClearAsync(string capabilityId, CancellationToken ct = default);
    }
}
