using System;

namespace WelvoRa.UI.History;

/// <summary>
/// One row in the HistoryWindow's "User actions" track (updates / repairs / uninstalls / user configs / launch errors).
/// Immutable — each pagination fetch produces a fresh list, and the ListView rebinds rather than mutating in place.
/// </summary>
public sealed record HistoryRow(
    DateTime WhenUtc,
    string Type,
    string Product,
    string Version,
    string Status,
    int? ExitCode,
    string? Who,
    string? Output = null,
    string? LogPath = null)
{
    /// <summary>True when this row has a captured log to View — an inline transcript (<c>Output</c>) or a log file (<c>LogPath</c>).</summary>
    public bool HasLog => !string.IsNullOrEmpty(Output) || !string.IsNullOrEmpty(LogPath);
    /// <summary>Local-time view of <see cref="WhenUtc"/> for binding into the <c>"g"</c> format column.</summary>
    public DateTime WhenLocal => WhenUtc.ToLocalTime();
}
