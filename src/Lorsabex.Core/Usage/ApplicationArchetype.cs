namespace Lorsabex.Core.Usage;

/// <summary>Coarse allow-listed class; never a process/document/window detail.</summary>
public enum ApplicationArchetype
{
    /// <summary>
    /// Only AiTools is pinned to 0; the rest follow declaration order, so inserting a member
    /// renumbers the ones after it.
    /// </summary>
    AiTools = 0,
    Documents,
    Communication,
    Email,
    Productivity,
    Development,
    NotInserted,
    Other
}
