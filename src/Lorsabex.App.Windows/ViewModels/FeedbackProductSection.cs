using Microsoft.Extensions.DependencyInjection;
using Lorsabex.App.Windows.Services.Feedback;

namespace Lorsabex.App.Windows.ViewModels;

/// <summary>
/// The feedback area's sections: feedback, roadmap and updates.
/// </summary>
public enum FeedbackProductSection
{
    Feedback,
    Roadmap,
    Updates
}
