using System.Diagnostics;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;

namespace WelvoRa.Shared.Detection;

/// <summary>
/// Detects a package by a file at Path (environment variables expanded); the installed version
/// is the file's FileVersion, or its ProductVersion when VersionResource says so.
/// </summary>
public sealed class FileProbe : IDetectionProbe
{
    public DetectionKind Kind => DetectionKind.File;

    public Task<DetectionResult> ProbeAsync(SoftwarePackage package, DetectionScope scope, CancellationToken cancellationToken)
    {
        var detection = package.Detection!;
        var path = Environment.ExpandEnvironmentVariables(detection.Path ?? string.Empty);
        if (!File.Exists(path))
            return Task.FromResult(DetectionResult.NotInstalled(package.Id, scope, Kind));

        var info = FileVersionInfo.GetVersionInfo(path);
        var version = string.Equals(detection.VersionResource, "ProductVersion", StringComparison.OrdinalIgnoreCase)
            ? info.ProductVersion
            : info.FileVersion;
        return Task.FromResult(DetectionResult.ForInstalled(package, scope, Kind, string.IsNullOrWhiteSpace(version) ? null : version));
    }
}
