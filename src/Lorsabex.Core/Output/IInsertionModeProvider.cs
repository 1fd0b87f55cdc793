namespace Lorsabex.Core.Output;

/// <summary>
/// Provides the preferred insertion mode for the text output service.
/// </summary>
public interface IInsertionModeProvider
{
    /// <summary>
    /// Gets the preferred insertion mode.
    /// </summary>
    InsertionMode PreferredInsertionMode { get; }
}
