/*
 * Immutable record reporting a package's install status, exit code, message, duration and time,
 * plus optional output and log path.
 */
using WelvoRa.Shared.Enums;

namespace WelvoRa.Shared.Models;

public record InstallStatusResponse(
    string Type,
    string PackageId,
    InstallStatus Status,
    int? ExitCode,
    string Message,
    double? DurationSeconds,
    DateTime Timestamp,
    string? Output = null,
    string? LogPath = null
);
