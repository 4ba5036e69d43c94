using WelvoRa.Shared.Enums;

namespace WelvoRa.Shared.Detection;

/// <summary>
/// Internal; only DetectionRunner reads these values, and any kind missing here falls back to 1000
/// ms.
/// </summary>
internal static class DetectionRunnerBudgets
{
    /// <summary>
    /// Per-kind probe-time warn budgets (ms). A probe slower than its kind's budget is logged
    /// as a slow outlier.
    /// </summary>
    public static readonly IReadOnlyDictionary<DetectionKind, double> SlowOutlierMs =
        new Dictionary<DetectionKind, double>
        {
            [DetectionKind.Registry] = 200,
            [DetectionKind.File] = 200,
            [DetectionKind.Winget] = 1000,
            [DetectionKind.Script] = 5000,
            [DetectionKind.ProductCode] = 200,
            [DetectionKind.Wmi] = 1000
        };
}
