namespace Lorsabex.Core.Dictation;

/// <summary>Provides persistence operations for dictation history entries.</summary>
public interface IUsageHistoryService
{
    /// <summary>Occurs after an entry is successfully persisted to the history store.</summary>
    event EventHandler<HistoryEntry> EntryAdded;

    /// <summary>Occurs only when committed history rows are added or removed.</summary>
    event EventHandler? UsageChanged;

    /// <summary>Gets every committed history row in immutable analytics form.</summary>
    Task<IReadOnlyList<UsageHistoryEntry>> GetUsageEntriesAsync();
}
