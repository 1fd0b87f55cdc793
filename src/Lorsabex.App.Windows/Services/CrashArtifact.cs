/*
 * Immutable value describing one stored crash: its id, time, exception details, app version and
 * file.
 */
namespace Lorsabex.App.Windows.Services;

public sealed record CrashArtifact(
    string ArtifactId,
    DateTimeOffset CreatedAtUtc,
    string ExceptionType,
    int HResult,
    string Source,
    string AppVersion,
    string FilePath);
