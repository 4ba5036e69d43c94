using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using WelvoRa.Shared.Enums;

namespace WelvoRa.Shared.Models;

/// <summary>How to execute an install for a given <see cref="PackageIdentity"/>.</summary>
public sealed record PackageInstall
{
    /// <summary>Install method (winget, msi, exe, ps1, cab).</summary>
    public required InstallKind Kind { get; init; }

    /// <summary>
    /// Kind-specific install source: winget package id, URL, or absolute local
    /// path.
    /// </summary>
    [Required(AllowEmptyStrings = false)]
    [MaxLength(2048)]
    public required string Source { get; init; }

    /// <summary>
    /// SHA-256 of the installer when <see cref="Kind"/> is URL/CAB/EXE/MSI,
    /// hex-encoded. Null when <see cref="Kind"/> is winget (the winget
    /// repository is itself the integrity authority).
    /// </summary>
    [MaxLength(64)]
    public string? Sha256 { get; init; }

    /// <summary>
    /// Per-package exit-code overrides. Null = use the global map in
    /// Architecture.md §10.
    /// </summary>
    public InstallExitCodes? ExitCodes { get; init; }

    /// <summary>Whether the kiosk should reboot before, after, or never around the install.</summary>
    public RebootBehavior RebootBehavior { get; init; } = RebootBehavior.Optional;

    /// <summary>Per-step timeout in whole minutes; capped at 1440 (24 h).</summary>
    [Range(1, 1440)]
    public int TimeoutMinutes { get; init; } = 30;
}
