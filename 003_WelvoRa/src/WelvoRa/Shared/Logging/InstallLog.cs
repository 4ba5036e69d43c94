namespace WelvoRa.Shared.Logging;

/// <summary>
/// Shared helpers for capturing a package install/uninstall child-process transcript: the
/// per-run log file (via <see cref="InstallLogWriter"/>) and the DB-safe capped copy.
/// </summary>
public static class InstallLog
{
    /// <summary>Maximum number of output characters kept in the stored copy.</summary>
    public const int MaxDbChars = 262144;

    /// <summary>
    /// Returns <paramref name="text"/> unchanged if within <see cref="MaxDbChars"/>, otherwise a
    /// clearly-marked truncated copy whose tail points at the full on-disk log.
    /// </summary>
    public static string Cap(string text, string fullLogPath)
    {
        // Null or empty text is returned as is. Text of exactly MaxDbChars characters is kept
        // whole.
        if (string.IsNullOrEmpty(text) || text.Length <= MaxDbChars) return text;
        var tail = string.IsNullOrEmpty(fullLogPath)
            ? string.Empty
            : $" -- full log: {fullLogPath}";
        // The marker is appended after the cut, so the result is longer than MaxDbChars; a
        // 300000-char input becomes 262144 chars plus the marker.
        return string.Concat(text.AsSpan(0, MaxDbChars),
            $"\n... [truncated at {MaxDbChars} chars{tail}]");
    }
}
