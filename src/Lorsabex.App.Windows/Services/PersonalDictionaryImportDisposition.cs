using System.Security.Cryptography;
using System.Text.Json;
using Lorsabex.Core.Dictation;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// Possible outcomes for an imported personal dictionary item: new, unchanged, conflicting or
/// rejected.
/// </summary>
public enum PersonalDictionaryImportDisposition
{
    New,
    Unchanged,
    Conflict,
    Rejected
}
