using System.Diagnostics;
using System.Text;
using Serilog;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;

namespace WelvoRa.Shared.Detection;

/// <summary>
/// Detects and upgrades packages through the winget command line. The installed-package list
/// is cached until <see cref="InvalidateCache"/>.
/// </summary>
public sealed class WingetProbe : IDetectionProbe
{
    private static readonly string[] Columns = ["Name", "Id", "Version", "Available", "Source"];

    private readonly ILogger _logger;
    private IReadOnlyDictionary<string, InstalledPackageSnapshot>? _inventory;

    public WingetProbe(ILogger logger)
    {
        _logger = logger.ForContext<WingetProbe>();
    }

    /// <summary>One row of winget's installed-package list; AvailableVersion is null when there is no update.</summary>
    public sealed record InstalledPackageSnapshot(
        string Id, string Name, string Publisher, string InstalledVersion, string? AvailableVersion, string Source)
    {
        public bool IsUpdateAvailable => AvailableVersion is not null;
    }

    public DetectionKind Kind => DetectionKind.Winget;

    /// <summary>Installed packages keyed by winget id, ignoring case, from <c>winget list</c>.</summary>
    public async Task<IReadOnlyDictionary<string, InstalledPackageSnapshot>> GetInventoryAsync(CancellationToken cancellationToken = default)
    {
        if (_inventory is { } cached) return cached;

        var (exitCode, lines) = await RunWingetAsync(
            ["list", "--accept-source-agreements", "--disable-interactivity"], null, cancellationToken).ConfigureAwait(false);
        if (exitCode != 0)
            throw new InvalidOperationException($"winget list exited with code {exitCode}: {lines.LastOrDefault()}");

        return _inventory = ParseList(lines);
    }

    public void InvalidateCache() => _inventory = null;

    public async Task LogInventoryAsync(CancellationToken cancellationToken)
    {
        var inventory = await GetInventoryAsync(cancellationToken).ConfigureAwait(false);
        _logger.Information("Winget inventory: {Count} packages, {Updates} with updates available",
            inventory.Count, inventory.Values.Count(p => p.IsUpdateAvailable));
    }

    public async Task<DetectionResult> ProbeAsync(SoftwarePackage package, DetectionScope scope, CancellationToken cancellationToken)
    {
        var inventory = await GetInventoryAsync(cancellationToken).ConfigureAwait(false);
        return package.Detection?.PackageId is { } id && inventory.TryGetValue(id, out var snapshot)
            ? DetectionResult.ForInstalled(package, scope, Kind, snapshot.InstalledVersion)
            : DetectionResult.NotInstalled(package.Id, scope, Kind);
    }

    /// <summary>Runs <c>winget upgrade --id</c>, reporting each output line to <paramref name="progress"/>.</summary>
    public async Task<(bool Success, string? ErrorMessage)> UpgradeAsync(
        string packageId, IProgress<string> progress, CancellationToken cancellationToken)
    {
        var (exitCode, lines) = await RunWingetAsync(
            ["upgrade", "--id", packageId, "--exact", "--silent", "--accept-source-agreements",
             "--accept-package-agreements", "--disable-interactivity"],
            progress, cancellationToken).ConfigureAwait(false);
        if (exitCode != 0)
            return (false, lines.LastOrDefault()?.Trim() ?? $"winget exited with code {exitCode}");

        InvalidateCache();
        return (true, null);
    }

    /// <summary>
    /// Reads winget's table by the header's column positions; anything before the header (the
    /// progress spinner) is skipped.
    /// </summary>
    private static Dictionary<string, InstalledPackageSnapshot> ParseList(IReadOnlyList<string> rawLines)
    {
        var lines = rawLines.Select(line => line[(line.LastIndexOf('\r') + 1)..]).ToList();
        var result = new Dictionary<string, InstalledPackageSnapshot>(StringComparer.OrdinalIgnoreCase);
        var headerIndex = lines.FindIndex(line => line.StartsWith("Name ", StringComparison.Ordinal) && line.Contains(" Id "));
        if (headerIndex < 0) return result;

        var header = lines[headerIndex];
        var starts = Columns
            .Select(name => (Name: name, Start: header.IndexOf(name, StringComparison.Ordinal)))
            .Where(column => column.Start >= 0)
            .OrderBy(column => column.Start)
            .ToList();

        foreach (var row in lines.Skip(headerIndex + 1).Where(line => !line.TrimStart().StartsWith('-')))
        {
            var cells = new Dictionary<string, string>();
            for (var i = 0; i < starts.Count; i++)
            {
                var start = Math.Min(starts[i].Start, row.Length);
                var end = i + 1 < starts.Count ? Math.Min(starts[i + 1].Start, row.Length) : row.Length;
                cells[starts[i].Name] = row[start..end].Trim();
            }

            var id = cells.GetValueOrDefault("Id", string.Empty);
            if (id.Length == 0) continue;
            var source = cells.GetValueOrDefault("Source", string.Empty);
            var available = cells.GetValueOrDefault("Available", string.Empty);
            result[id] = new InstalledPackageSnapshot(
                Id: id,
                Name: cells["Name"],
                // winget's list has no publisher column; winget ids lead with the publisher.
                Publisher: source == "winget" && id.Contains('.') ? id[..id.IndexOf('.')] : string.Empty,
                InstalledVersion: cells.GetValueOrDefault("Version", string.Empty),
                AvailableVersion: available.Length > 0 ? available : null,
                Source: source);
        }

        return result;
    }

    private async Task<(int ExitCode, List<string> Lines)> RunWingetAsync(
        string[] arguments, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo("winget")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);

        var lines = new List<string>();
        using var process = new Process { StartInfo = startInfo };
        DataReceivedEventHandler collect = (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            lock (lines) lines.Add(e.Data);
            progress?.Report(e.Data.Trim());
        };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;

        _logger.Debug("Running winget {Arguments}", string.Join(' ', arguments));
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        process.WaitForExit();
        return (process.ExitCode, lines);
    }
}
