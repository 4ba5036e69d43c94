using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;

namespace WelvoRa.Shared.Detection;

/// <summary>
/// Detects one kind of package detection; <see cref="DetectionRunner"/> keys probes by <see cref="Kind"/>.
/// </summary>
public interface IDetectionProbe
{
    DetectionKind Kind { get; }

    Task<DetectionResult> ProbeAsync(SoftwarePackage package, DetectionScope scope, CancellationToken cancellationToken);
}
