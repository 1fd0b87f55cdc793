/*
 * Builds the app's dependency-injection container, registering every service as a singleton so
 * each type resolves to one shared instance for the provider's lifetime. Windows platform
 * implementations are bound to core interfaces. Several registrations use factories so they can
 * pull in other services, or read the view model's settings when called. Nothing is constructed
 * until it is first resolved from the returned provider.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Lorsabex.App.Windows.Services;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core.Destinations;
using Lorsabex.Core.Usage;
using DestinationServices = Lorsabex.Core.Destinations;
using PlatformDestinations = Lorsabex.Platform.Windows.Destinations;
using PlatformWindows = Lorsabex.Platform.Windows;

namespace Lorsabex.App.Windows.Composition;

internal static class AppServiceRegistration
{
    internal static IServiceProvider CreateServiceProvider()
    {
        var services = new ServiceCollection();
        _ = services.AddSingleton<MainViewModel>();
        _ = services.AddSingleton<PlatformWindows.ClipboardService>();
        _ = services.AddSingleton<PlatformWindows.KeyboardInjector>();
        _ = services.AddSingleton<Lorsabex.Core.Platform.IForegroundWindowService, PlatformWindows.ForegroundWindowService>();
        _ = services.AddSingleton<Lorsabex.Core.Platform.ITextInputDetector, PlatformWindows.UiAutomationTextInputDetector>();
        _ = services.AddSingleton<Lorsabex.Core.Output.IOutputRouter, PlatformWindows.OutputRouter>();
        // Neither lambda runs here. Each call resolves the singleton MainViewModel and reads its
        // current Settings, so a changed setting takes effect without rebuilding the service.
        // Private mode turns off both gates, and the second gate also needs browser observation on
        // top of general observation.
        _ = services.AddSingleton<DestinationServices.IDestinationContextService>(provider =>
            new PlatformDestinations.SupervisedDestinationContextService(
                provider.GetRequiredService<Lorsabex.Core.Platform.IForegroundWindowService>(),
                () =>
                {
                    AppSettings settings = provider.GetRequiredService<MainViewModel>().Settings;
                    return settings.EnableDestinationObservation && !settings.PrivateMode;
                },
                Path.Combine(AppContext.BaseDirectory, "DestinationHost", "Lorsabex.DestinationHost.exe"),
                () =>
                {
                    AppSettings settings = provider.GetRequiredService<MainViewModel>().Settings;
                    return settings.EnableDestinationObservation
                        && settings.EnableDestinationBrowserObservation
                        && !settings.PrivateMode;
                }));
        // The factory hands back the shared Instance instead of letting the container construct a
        // new preparer.
        _ = services.AddSingleton<DestinationServices.IDictationOutputPreparer>(_ =>
            DestinationServices.IdentityDictationOutputPreparer.Instance);
        _ = services.AddSingleton<DestinationServices.IDictationDeliveryCoordinator>(provider =>
            new DestinationServices.OutputRouterDictationDeliveryCoordinator(
                provider.GetRequiredService<Lorsabex.Core.Output.IOutputRouter>()));
        _ = services.AddSingleton<IUsageSessionRepository, UsageSessionRepository>();
        _ = services.AddSingleton<IPersonalUsageQueryService, PersonalUsageQueryService>();
        _ = services.AddSingleton<UsageSessionRecorder>();
        // Forwarding to the concrete registration keeps the interface and UsageSessionRecorder on
        // one object. A separate AddSingleton<IUsageSessionRecorder, UsageSessionRecorder> would
        // create a second recorder.
        _ = services.AddSingleton<IUsageSessionRecorder>(provider => provider.GetRequiredService<UsageSessionRecorder>());
        _ = services.AddSingleton<Lorsabex.App.Windows.Services.Feedback.IFeedbackSubmissionService, Lorsabex.App.Windows.Services.Feedback.FeedbackSubmissionService>();
        _ = services.AddSingleton<Lorsabex.App.Windows.Services.Feedback.IFeedbackRoadmapUpdatesApi, Lorsabex.App.Windows.Services.Feedback.FeedbackRoadmapUpdatesApi>();
        _ = services.AddSingleton<Lorsabex.App.Windows.Services.Feedback.IFeedbackEnvironmentSummaryProvider, Lorsabex.App.Windows.Services.Feedback.FeedbackEnvironmentSummaryProvider>();
        _ = services.AddSingleton<FeedbackViewModel>();
        return services.BuildServiceProvider();
    }
}
