/*
 * Records the outcome of checking whether a package is installed, built through three factory
 * methods for the not-installed, installed and failed cases. Each factory stamps the current UTC
 * time at the moment of creation.
 */
using WelvoRa.Shared.Enums;

namespace WelvoRa.Shared.Models;

public sealed record DetectionResult
{
    public required string PackageId { get; init; }
    public required DetectionScope Scope { get; init; }
    public required DetectionKind Kind { get; init; }
    public required bool Installed { get; init; }
    /// <summary>
    /// Null when the package is not installed, when detection failed, or when no version was
    /// supplied.
    /// </summary>
    public string? InstalledVersion { get; init; }
    public required bool UpdateAvailable { get; init; }
    public required DateTime DetectedAtUtc { get; init; }
    public string? ErrorMessage { get; init; }

    public static DetectionResult NotInstalled(string packageId, DetectionScope scope, DetectionKind kind) =>
        new()
        {
            PackageId = packageId,
            Scope = scope,
            Kind = kind,
            Installed = false,
            InstalledVersion = null,
            UpdateAvailable = false,
            DetectedAtUtc = DateTime.UtcNow
        };

    /// <summary>
    /// UpdateAvailable is true only when a version was read and it differs from the package's
    /// identity version by exact ordinal comparison. So "1.0" against "1.0.0" counts as an update,
    /// while a null installed version never does.
    /// </summary>
    public static DetectionResult ForInstalled(SoftwarePackage package, DetectionScope scope, DetectionKind kind, string? installedVersion) =>
        new()
        {
            PackageId = package.Id,
            Scope = scope,
            Kind = kind,
            Installed = true,
            InstalledVersion = installedVersion,
            UpdateAvailable = installedVersion != null &&
                              !string.Equals(package.Identity.Version, installedVersion, StringComparison.Ordinal),
            DetectedAtUtc = DateTime.UtcNow
        };

    /// <summary>
    /// A failed detection reports the package as not installed and leaves the version null, with
    /// the message carried alongside.
    /// </summary>
    public static DetectionResult Error(string packageId, DetectionScope scope, DetectionKind kind, string errorMessage) =>
        new()
        {
            PackageId = packageId,
            Scope = scope,
            Kind = kind,
            Installed = false,
            InstalledVersion = null,
            UpdateAvailable = false,
            DetectedAtUtc = DateTime.UtcNow,
            ErrorMessage = errorMessage
        };
}
