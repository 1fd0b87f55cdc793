using System.Text.Json;

namespace Lorsabex.App.Windows.Services.Feedback;

/// <summary>
/// Keeps the edit tokens the portal returns for comments posted from this device, so the
/// author can later edit or delete them. Stored under %LOCALAPPDATA%\Lorsabex.
/// </summary>
internal static class FeedbackCommentTokenStore
{
    private static readonly object Gate = new();
    private static Dictionary<string, string>? _tokens;

    private static string? FilePath =>
        LocalAppDataPath.ResolveLorsabexPaths() is { } root ? Path.Combine(root, "feedback-comment-tokens.json") : null;

    public static bool TryGet(string commentId, out string token)
    {
        lock (Gate)
        {
            return Load().TryGetValue(commentId, out token!);
        }
    }

    public static void Save(string commentId, string token)
    {
        lock (Gate)
        {
            Load()[commentId] = token;
            Persist();
        }
    }

    public static void Remove(string commentId)
    {
        lock (Gate)
        {
            if (Load().Remove(commentId))
            {
                Persist();
            }
        }
    }

    private static Dictionary<string, string> Load()
    {
        if (_tokens is not null)
        {
            return _tokens;
        }

        try
        {
            var path = FilePath;
            _tokens = path is not null && File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _tokens = new();
        }

        return _tokens;
    }

    private static void Persist()
    {
        try
        {
            var path = FilePath;
            if (path is null)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(_tokens));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The token only enables later edits; losing it must not fail the comment.
        }
    }
}
