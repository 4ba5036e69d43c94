using System;
using WelvoRa.Shared.Enums;

namespace WelvoRa.UI.History;

/// <summary>
/// UI model for one row in the History window's Installs track: a single package-install attempt
/// (kind + product + status + timestamp + post-install exit code + error). Owned by the UI process,
/// so this is the marshaling surface between the wire-level install-history DTO and the View.
/// </summary>
public sealed record InstallHistoryEntry(
    long? Id,
    string PackageId,
    string Publisher,
    string Product,
    string Version,
    PackageKind Kind,
    InstallStatus Status,
    int? ExitCode,
    string? ErrorMessage,
    string? RequestedBy,
    string? MachineName,
    double DurationSeconds,
    DateTime TimestampUtc,
    string? Output = null,
    string? LogPath = null);
