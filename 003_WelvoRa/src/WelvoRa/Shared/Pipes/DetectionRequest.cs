/*
 * Carries what a detection request asks the service to check.
 */
namespace WelvoRa.Shared.Pipes;

public record DetectionRequest(
    string Type,
    string? PackageId,
    DateTime Timestamp
);
