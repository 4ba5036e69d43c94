using Microsoft.Win32;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;

namespace WelvoRa.Shared.Detection;

/// <summary>
/// Detects a package by a registry value under Hive\Path\ValueName, compared by the detection's
/// <see cref="DetectionOp"/>. Windows only; elsewhere the runner records the probe's exception
/// as an error result.
/// </summary>
public sealed class RegistryProbe : IDetectionProbe
{
    public DetectionKind Kind => DetectionKind.Registry;

    public Task<DetectionResult> ProbeAsync(SoftwarePackage package, DetectionScope scope, CancellationToken cancellationToken)
    {
        var detection = package.Detection!;
        RegistryHive? hive = detection.Hive?.ToUpperInvariant() switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => RegistryHive.LocalMachine,
            "HKCU" or "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            _ => null
        };
        if (hive is null)
            return Task.FromResult(DetectionResult.Error(package.Id, scope, Kind, $"Unknown registry hive '{detection.Hive}'"));

        using var baseKey = RegistryKey.OpenBaseKey(hive.Value, RegistryView.Default);
        using var key = baseKey.OpenSubKey(detection.Path ?? string.Empty);
        var value = key?.GetValue(detection.ValueName)?.ToString();
        if (value is null)
            return Task.FromResult(DetectionResult.NotInstalled(package.Id, scope, Kind));

        var matches = detection.Op switch
        {
            DetectionOp.Equals => string.Equals(value, detection.Value, StringComparison.OrdinalIgnoreCase),
            DetectionOp.VersionGreaterOrEqual => Version.TryParse(value, out var found)
                && Version.TryParse(detection.Value, out var wanted) && found >= wanted,
            _ => true
        };
        return Task.FromResult(matches
            ? DetectionResult.ForInstalled(package, scope, Kind, value)
            : DetectionResult.NotInstalled(package.Id, scope, Kind));
    }
}
