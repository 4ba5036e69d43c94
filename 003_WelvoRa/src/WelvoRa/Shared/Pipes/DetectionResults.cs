/*
 * Carries the detection results the service sends back to the client.
 */
using WelvoRa.Shared.Models;

namespace WelvoRa.Shared.Pipes;

public record DetectionResults(
    string Type,
    DateTime Timestamp,
    DateTime DetectedAtUtc,
    IReadOnlyList<DetectionResult> Results
);
