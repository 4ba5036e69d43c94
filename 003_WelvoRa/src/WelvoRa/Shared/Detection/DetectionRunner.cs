/*
 * Runs one detection probe per package, in order, and picks each probe by the package's detection
 * kind. It collects the results and keeps running tallies of installed, update-available, error
 * and skipped packages for a closing summary line. Probes are awaited one at a time, so a slow
 * probe delays every later package. Each probe call is timed and logged at Debug, or at
 * Information when it exceeds its kind's budget in DetectionRunnerBudgets. The only state is the
 * probe map built in the constructor, which is only read afterwards.
 */
using System.Diagnostics;
using Serilog;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;

namespace WelvoRa.Shared.Detection;

/// <summary>
/// Probes a list of packages and returns one <see cref="DetectionResult"/> per probed package.
/// Packages without a detection, or whose detection scope doesn't match the requested scope,
/// are skipped; a detection kind with no registered probe is recorded as an error. Stateless —
/// safe to share across callers.
/// </summary>
public sealed class DetectionRunner
{
    private readonly IReadOnlyDictionary<DetectionKind, IDetectionProbe> _probes;
    private readonly ILogger _logger;

    public DetectionRunner(IEnumerable<IDetectionProbe> probes, ILogger logger)
    {
        // ToDictionary throws if two probes report the same Kind, so each kind can have only one
        // registered probe.
        _probes = probes.ToDictionary(p => p.Kind);
        _logger = logger.ForContext<DetectionRunner>();
    }

    public async Task<IReadOnlyList<DetectionResult>> ProbeAsync(
        IReadOnlyList<SoftwarePackage> packages,
        DetectionScope scope,
        CancellationToken cancellationToken)
    {
        var results = new List<DetectionResult>(packages.Count);
        var cycleStart = Stopwatch.StartNew();
        var installed = 0;
        var updateAvailable = 0;
        var errors = 0;
        var skipped = 0;

        _logger.Information("Detection cycle starting: {Count} packages, scope={Scope}", packages.Count, scope);

        foreach (var package in packages)
        {
            // This is checked before each package, so cancelling the cycle throws here and the
            // results gathered so far are not returned.
            cancellationToken.ThrowIfCancellationRequested();

            var det = package.Detection;
            // Skipped packages add no entry to results, so the returned list can be shorter than
            // packages.
            if (det is null) { skipped++; continue; }

            if (!ScopeMatches(det.Scope, scope)) { skipped++; continue; }

            // An unimplemented kind produces an error result without timing or a per-probe log
            // line.
            if (!_probes.TryGetValue(det.Kind, out var probe))
            {
                // No probe registered for this kind.
                results.Add(DetectionResult.Error(package.Id, scope, det.Kind, "kind not implemented"));
                errors++;
                continue;
            }

            var probeStart = Stopwatch.GetTimestamp();
            DetectionResult result;
            try
            {
                // The catch below also catches cancellation thrown inside a probe and records it
                // as an error result; the check at the top of the next iteration then ends the
                // cycle.
                result = await probe.ProbeAsync(package, scope, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex,
                    "Probe {Kind} threw uncaught for package '{PackageId}' — recording as error",
                    det.Kind, package.Id);
                result = DetectionResult.Error(package.Id, scope, det.Kind, $"Probe threw: {ex.Message}");
            }
            var probeMs = Stopwatch.GetElapsedTime(probeStart).TotalMilliseconds;

            results.Add(result);
            // An error takes precedence over Installed, and update-available is counted only among
            // installed results, so a result that is neither an error nor installed lands in no
            // tally.
            if (result.ErrorMessage is not null)
            {
                errors++;
            }
            else if (result.Installed)
            {
                installed++;
                if (result.UpdateAvailable) updateAvailable++;
            }

            // Per-probe line at Debug; slow outliers (probeMs above the per-kind warn threshold
            // from DetectionRunnerBudgets) are promoted to Information so the spike survives in
            // the log without Debug tracing.
            var slowMs = DetectionRunnerBudgets.SlowOutlierMs.TryGetValue(det.Kind, out var kindBudgetMs) ? kindBudgetMs : 1000.0;
            // Example: a Registry probe taking 350 ms exceeds its 200 ms budget and logs at
            // Information with " [slow: budget 200ms]"; a kind with no budget entry falls back to
            // 1000 ms.
            var isSlow = probeMs > slowMs;
            // The marker is empty for probes within budget, so the shared template renders nothing
            // extra on the Debug line.
            var slowMarker = isSlow ? $" [slow: budget {slowMs:N0}ms]" : string.Empty;
            if (isSlow)
            {
                _logger.Information(
                    "  Probe {PackageId} via {Kind} ({Scope}): installed={Installed} version={Version} update={Update} ({Ms:N0}ms){SlowMarker}",
                    package.Id, det.Kind, scope,
                    result.Installed, result.InstalledVersion ?? "-", result.UpdateAvailable, probeMs, slowMarker);
            }
            else
            {
                _logger.Debug(
                    "  Probe {PackageId} via {Kind} ({Scope}): installed={Installed} version={Version} update={Update} ({Ms:N0}ms){SlowMarker}",
                    package.Id, det.Kind, scope,
                    result.Installed, result.InstalledVersion ?? "-", result.UpdateAvailable, probeMs, slowMarker);
            }
        }

        // Skipped counts both packages without a detection and scope mismatches; unimplemented
        // kinds were counted as errors, not skips.
        _logger.Information(
            "Detection cycle complete: {Installed} installed / {UpdateAvailable} update-available"
            + " / {Errors} errors / {Skipped} skipped / total {Total:N1}s",
            installed, updateAvailable, errors, skipped, cycleStart.Elapsed.TotalSeconds);
        return results;
    }

    /// <summary>
    /// A null declared scope is evaluated as the enum's default value; Both matches either runner
    /// scope, while Machine or User matches only the same runner scope.
    /// </summary>
    private static bool ScopeMatches(DetectionScopeMode? declared, DetectionScope runner) =>
        declared.GetValueOrDefault() switch
        {
            DetectionScopeMode.Machine => runner == DetectionScope.Machine,
            DetectionScopeMode.User => runner == DetectionScope.User,
            DetectionScopeMode.Both => true,
            _ => false
        };
}
