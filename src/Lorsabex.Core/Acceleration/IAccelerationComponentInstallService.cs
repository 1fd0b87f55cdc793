/*
 * Contract for installing and repairing acceleration catalog components under one install root,
 * with IsInstalled to check a component's current state. InstallAsync and RepairAsync both accept
 * an optional progress sink and a cancellation token, and report their outcome as a result object.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lorsabex.Core.Acceleration
{
    public interface IAccelerationComponentInstallService
    {
        string InstallRoot { get; }

        bool IsInstalled(AccelerationComponentCatalogEntry component);

        Task<AccelerationComponentInstallResult> InstallAsync(
            AccelerationComponentCatalogEntry component,
            IProgress<double>? progress = null,
            CancellationToken ct = default);

        Task<AccelerationComponentInstallResult> RepairAsync(
            AccelerationComponentCatalogEntry component,
            IProgress<double>? progress = null,
            CancellationToken ct = default);
    }
}
