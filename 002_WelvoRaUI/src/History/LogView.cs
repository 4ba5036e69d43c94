using System;
using WelvoRa.Shared.Enums;

namespace WelvoRa.UI.History;

/// <summary>
/// Read-model for the "View log" dialog: a header plus the captured winget transcript (stdout+stderr)
/// and / or a path to a larger log file. Built by mapping the DTO a row already carries — the dialog
/// makes no extra service call.
/// </summary>
public sealed record LogView(string Header, string Title, string? Output, string? LogPath)
{
    /// <summary>True when there is something worth showing — an inline transcript and/or a log file path.</summary>
    public bool HasLog => !string.IsNullOrEmpty(Output) || !string.IsNullOrEmpty(LogPath);
}

/// <summary>
/// Maps a list/run row onto a <see cref="LogView"/>. Lives in the UI (the DTO pass-through property and the
/// <see cref="LogView"/> both live here) so the map is unit-testable without WPF or a service call.
/// </summary>
public static class LogViewExtensions
{
    /// <summary>
    /// ToLocalTime treats a Kind.Unspecified value as UTC and a Kind.Local value as already local,
    /// so the inputs must carry UTC ticks. The fixed format keeps headers sortable and
    /// culture-independent, e.g. 2024-03-05 14:07.
    /// </summary>
    private static string Stamp(DateTime utc) => utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    /// <summary>A user gesture's log: the locally-held <see cref="HistoryRow"/> already carries <c>Output</c> (transcript) + <c>LogPath</c>.</summary>
    public static LogView ToLogView(this HistoryRow row) => new(
        Header: $"{row.Type} — {row.Product} — {Stamp(row.WhenUtc)}",
        Title: "Log — " + row.Product,
        Output: row.Output,
        LogPath: row.LogPath);

    /// <summary>A package install's log: the installer's stored transcript. No Output/LogPath ⇒ <c>HasLog</c> false.</summary>
    public static LogView ToLogView(this InstallHistoryEntry entry) => new(
        Header: "Install — " + entry.Product + " — " + Stamp(entry.TimestampUtc),
        Title: "Log — " + entry.Product,
        Output: entry.Output,
        LogPath: entry.LogPath);

    /// <summary>A user-config apply's log; the label falls back to the package id when no display name is given.</summary>
    public static LogView ToLogView(this UserConfigState state, string? displayName = null)
    {
        // A null, empty or whitespace-only display name falls back to the package id, so the
        // header and title never show a blank label.
        var label = string.IsNullOrWhiteSpace(displayName) ? state.PackageId : displayName;
        // The result's HasLog is false when the state carries neither Output nor LogPath, and the
        // dialog then has nothing to show.
        return new LogView(
            Header: "User config — " + label + " — " + Stamp(state.AppliedAtUtc),
            Title: "Log — " + label,
            Output: state.Output,
            LogPath: state.LogPath);
    }
}
