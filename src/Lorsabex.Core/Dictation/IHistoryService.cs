namespace Lorsabex.Core.Dictation;

/// <summary>Provides persistence operations for dictation history entries.</summary>
public interface IHistoryService
{
    /// <summary>Occurs after an entry is successfully persisted to the history store.</summary>
    event EventHandler<HistoryEntry> EntryAdded;

    /// <summary>Adds a new dictation entry to the history store and triggers cleanup of old records.</summary>
    Task AddEntryAsync(HistoryEntry entry);

    /// <summary>Gets the most recent dictation entries.</summary>
    Task<IEnumerable<HistoryEntry>> GetEntriesAsync(int limit);

    /// <summary>Deletes a single dictation entry by its unique identifier.</summary>
    Task DeleteEntryAsync(string id);

    /// <summary>Deletes all dictation history entries.</summary>
    Task ClearHistoryAsync();

    /// <summary>Removes dictation history entries older than the provided daysToKeep threshold.</summary>
    Task CleanupOldEntriesAsync(int daysToKeep);
}
