using Lorsabex.App.Windows.Controls;
using Lorsabex.App.Windows.ViewModels;
using Lorsabex.Core.Usage;

namespace Lorsabex.App.Windows.Services;

/// <summary>Maps a normalized target process name onto its coarse allow-listed archetype.</summary>
public static class ApplicationArchetypeClassifier
{
    private static readonly IReadOnlyDictionary<string, ApplicationArchetype> Known =
        new Dictionary<string, ApplicationArchetype>(StringComparer.OrdinalIgnoreCase)
        {
            ["chatgpt"] = ApplicationArchetype.AiTools,
            ["claude"] = ApplicationArchetype.AiTools,
            ["copilot"] = ApplicationArchetype.AiTools,
            ["winword"] = ApplicationArchetype.Documents,
            ["soffice"] = ApplicationArchetype.Documents,
            ["notepad"] = ApplicationArchetype.Documents,
            ["wordpad"] = ApplicationArchetype.Documents,
            ["obsidian"] = ApplicationArchetype.Documents,
            ["slack"] = ApplicationArchetype.Communication,
            ["teams"] = ApplicationArchetype.Communication,
            ["ms-teams"] = ApplicationArchetype.Communication,
            ["discord"] = ApplicationArchetype.Communication,
            ["zoom"] = ApplicationArchetype.Communication,
            ["whatsapp"] = ApplicationArchetype.Communication,
            ["telegram"] = ApplicationArchetype.Communication,
            ["outlook"] = ApplicationArchetype.Email,
            ["olk"] = ApplicationArchetype.Email,
            ["thunderbird"] = ApplicationArchetype.Email,
            ["excel"] = ApplicationArchetype.Productivity,
            ["powerpnt"] = ApplicationArchetype.Productivity,
            ["onenote"] = ApplicationArchetype.Productivity,
            ["notion"] = ApplicationArchetype.Productivity,
            ["code"] = ApplicationArchetype.Development,
            ["devenv"] = ApplicationArchetype.Development,
            ["rider64"] = ApplicationArchetype.Development,
            ["idea64"] = ApplicationArchetype.Development,
            ["windowsterminal"] = ApplicationArchetype.Development,
            ["pwsh"] = ApplicationArchetype.Development,
            ["powershell"] = ApplicationArchetype.Development,
            ["cmd"] = ApplicationArchetype.Development,
        };

    public static ApplicationArchetype Classify(string? targetApplicationId) =>
        targetApplicationId is not null && Known.TryGetValue(targetApplicationId, out var archetype)
            ? archetype
            : ApplicationArchetype.Other;

    /// <summary>The dashboard row for one archetype's share of inserted dictations.</summary>
    public static ApplicationArchetypeUsage Describe(ApplicationArchetype archetype, int count, double percentage)
    {
        var (name, icon) = archetype switch
        {
            ApplicationArchetype.AiTools => ("AI tools", HeroIconKind.Sparkles),
            ApplicationArchetype.Documents => ("Documents", HeroIconKind.DocumentText),
            ApplicationArchetype.Communication => ("Communication", HeroIconKind.ChatBubbleLeftEllipsis),
            ApplicationArchetype.Email => ("Email", HeroIconKind.ChatBubbleLeftEllipsis),
            ApplicationArchetype.Productivity => ("Productivity", HeroIconKind.CheckCircle),
            ApplicationArchetype.Development => ("Development", HeroIconKind.WrenchScrewdriver),
            ApplicationArchetype.NotInserted => ("Not inserted", HeroIconKind.ExclamationTriangle),
            _ => ("Other", HeroIconKind.GlobeAlt)
        };
        var percentageDisplay = $"{Math.Round(percentage):0}%";
        var countDisplay = count == 1 ? "1 dictation" : $"{count:N0} dictations";
        return new ApplicationArchetypeUsage(archetype, name, icon, count, percentage, percentageDisplay, countDisplay,
            $"{name}: {percentageDisplay}, {countDisplay}");
    }
}
