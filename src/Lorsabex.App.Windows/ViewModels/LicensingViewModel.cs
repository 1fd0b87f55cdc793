/*
 * Supplies fixed text for a licensing screen: a status line, a summary, and three titled sections,
 * two of which carry bullet lists held as string arrays. No value is computed or changed at run
 * time, and no change notifications are raised.
 */
namespace Lorsabex.App.Windows.ViewModels;

public sealed class LicensingViewModel
{
    public string CurrentStatus => "Early access build";

    public string Summary =>
        "This Lorsabex build is currently offered as complimentary early access. No account, subscription, or license key is required right now, and availability may evolve as Lorsabex moves toward future commercial plans.";

    public string AvailabilityTitle => "Availability today";

    /// <summary>
    /// Each array is created once per instance and returned as the same array on every read; the
    /// items appear in the order listed.
    /// </summary>
    public string[] AvailabilityItems { get; } =
    [
        "You can use the current early-access version without entering payment or license details.",
        "Lorsabex may ask users to move to a newer version so the experience stays current and supportable.",
        "Access terms, download availability, and included features may change as the product matures.",
        "Brief connectivity interruptions should not normally affect everyday startup."
    ];

    public string NotActiveTitle => "Not active in this build";

    public string[] NotActiveItems { get; } =
    [
        "No license key entry or activation flow is required in this version.",
        "No paid plan check is required for the current early-access experience.",
        "Microsoft Store ownership and add-on licensing are not part of this build."
    ];

    public string FutureTitle => "Future commercial options";

    public string FutureDescription =>
        "Lorsabex may introduce paid plans, account-based access, store-based offers, or other licensing options in the future. If that happens, we aim to make the transition clear for customers while preserving a reliable product experience.";
}
