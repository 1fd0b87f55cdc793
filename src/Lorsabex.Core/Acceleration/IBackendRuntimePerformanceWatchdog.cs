/*
 * Judges a backend's runtime performance from its context and the dictation metrics. The exception
 * raised during the run can also be passed in; it defaults to null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lorsabex.Core.Diagnostics;

namespace Lorsabex.Core.Acceleration;

public interface IBackendRuntimePerformanceWatchdog
{
    Task<BackendRuntimePerformanceResult> EvaluateAsync(
        BackendRuntimePerformanceContext context,
        DictationMetrics metrics,
        Exception? failure = null,
        CancellationToken ct = default);
}
