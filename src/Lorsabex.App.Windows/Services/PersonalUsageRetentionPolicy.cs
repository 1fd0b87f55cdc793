using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Lorsabex.App.Windows.Services;

/// <summary>
/// How long personal usage data is kept: indefinitely, for twelve months, or not at all.
/// </summary>
public enum PersonalUsageRetentionPolicy
{
    Indefinite,
    TwelveMonths,
    Disabled
}
