/*
 * Tests the detection probes against temporary files, a winget command found under the stubs
 * directory, and PowerShell scripts served through TestHttp. The static constructor puts stubs
 * first on PATH once for the process, and UseWingetStandIn points WINGET_STUB_DATA at a fresh copy
 * of the package data so that one test's upgrades do not carry into another. The Package and File
 * helpers build the catalog records each probe reads.
 */
using Serilog.Core;
using WelvoRa.Shared.Detection;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;
using WelvoRa.Shared.Security;
using Xunit;

namespace WelvoRa.Tests;

/// <summary>
/// Shares the xUnit collection with ServiceTests; tests in one collection run one after another, so
/// the process-wide PATH and WINGET_STUB_DATA changes cannot shift under a running test.
/// </summary>
[Collection(nameof(WingetProbe))]
public class ProbeTests
{
    private static readonly string Stubs = Path.Combine(RepoRoot(), "stubs");

    static ProbeTests()
    {
        // Set once per process. Prepending makes the stubs directory win over any winget already
        // on PATH.
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>Puts stubs/winget on PATH with a fresh copy of its data file, and returns that copy's path.</summary>
    internal static string UseWingetStandIn()
    {
        // GetTempFileName creates an empty file that Copy overwrites; each call gets its own copy,
        // so upgrades never touch the source data file.
        var data = Path.GetTempFileName();
        System.IO.File.Copy(Path.Combine(Stubs, "winget-packages.json"), data, overwrite: true);
        Environment.SetEnvironmentVariable("WINGET_STUB_DATA", data);
        return data;
    }

    [Fact]
    public async Task FileProbe_FindsAnExistingFileAndNotAMissingOne()
    {
        var file = Path.GetTempFileName();
        var probe = new FileProbe();

        var present = await probe.ProbeAsync(Package("p", File(file)), DetectionScope.Machine, CancellationToken.None);
        var missing = await probe.ProbeAsync(Package("p", File(file + ".missing")), DetectionScope.Machine, CancellationToken.None);

        Assert.True(present.Installed);
        // The file probe reports presence only, with no version.
        Assert.Null(present.InstalledVersion);
        Assert.False(missing.Installed);
        // A missing file counts as not installed, not as an error.
        Assert.Null(missing.ErrorMessage);
    }

    [Fact]
    public async Task DetectionRunner_SkipsRecordsMissingKindsAndSurvivesAThrowingProbe()
    {
        // Only registry and file probes are registered, so the wmi record has no probe for its
        // kind.
        var runner = new DetectionRunner([new RegistryProbe(), new FileProbe()], Logger.None);
        var packages = new[]
        {
            Package("no-detection", null),
            Package("wmi", new PackageDetection { Kind = DetectionKind.Wmi, Scope = DetectionScopeMode.Both }),
            Package("machine-only", File("/") with { Scope = DetectionScopeMode.Machine }),
            Package("registry", new PackageDetection { Kind = DetectionKind.Registry, Scope = DetectionScopeMode.User, Hive = "HKCU", Path = "Software" }),
            Package("file", File(Path.GetTempFileName())),
        };

        var results = await runner.ProbeAsync(packages, DetectionScope.User, CancellationToken.None);

        // The record without Detection and the Machine-only record scanned at User scope produce
        // no results. The wmi record expects the missing-kind message, and the registry record
        // expects its probe's exception to come back as an error result rather than escape
        // ProbeAsync.
        Assert.Equal(["wmi", "registry", "file"], results.Select(r => r.PackageId));
        Assert.Equal("kind not implemented", results[0].ErrorMessage);
        Assert.StartsWith("Probe threw", results[1].ErrorMessage);
        Assert.True(results[2].Installed);
    }

    [Fact]
    public async Task WingetProbe_ListsProbesAndUpgradesThroughTheWingetCommandLine()
    {
        UseWingetStandIn();
        var probe = new WingetProbe(Logger.None);

        var inventory = await probe.GetInventoryAsync();
        // Four packages are listed. Lookups by "git.git" here and "Git.Git" below both succeed, so
        // the inventory is keyed case-insensitively.
        Assert.Equal(4, inventory.Count);
        var git = inventory["git.git"];
        Assert.Equal(("Git", "Git", "2.44.0", "2.47.1", "winget", true),
            (git.Name, git.Publisher, git.InstalledVersion, git.AvailableVersion, git.Source, git.IsUpdateAvailable));
        var edge = inventory["Microsoft.Edge"];
        // An entry without publisher or available version yields an empty publisher, a null
        // available version and no update.
        Assert.Equal(("", null, false), (edge.Publisher, edge.AvailableVersion, edge.IsUpdateAvailable));

        var winget = new PackageDetection { Kind = DetectionKind.Winget, PackageId = "Git.Git" };
        var installed = await probe.ProbeAsync(Package("git", winget, "2.47.1"), DetectionScope.Machine, CancellationToken.None);
        var absent = await probe.ProbeAsync(Package("vlc", winget with { PackageId = "VideoLAN.VLC" }), DetectionScope.Machine, CancellationToken.None);
        // Installed 2.44.0 is below both the catalog version 2.47.1 and winget's available
        // version, so an update is expected.
        Assert.Equal((true, "2.44.0", true), (installed.Installed, installed.InstalledVersion, installed.UpdateAvailable));
        Assert.False(absent.Installed);

        var lines = new List<string>();
        // Reports are added to lines before UpgradeAsync returns, so Contains can be checked
        // straight away.
        var (success, error) = await probe.UpgradeAsync("Git.Git", new SynchronousProgress(lines), CancellationToken.None);
        Assert.True(success, error);
        Assert.Contains("Successfully installed", lines);
        // The inventory is read again from the data copy: after the upgrade the installed version
        // equals the available one.
        var upgraded = (await probe.GetInventoryAsync())["Git.Git"];
        Assert.Equal(("2.47.1", false), (upgraded.InstalledVersion, upgraded.IsUpdateAvailable));

        var (unknown, message) = await probe.UpgradeAsync("No.Such", new SynchronousProgress([]), CancellationToken.None);
        Assert.False(unknown);
        // For an unknown id, the upgrade fails and winget's own message comes back as the error
        // text.
        Assert.Equal("No installed package found matching input criteria.", message);
    }

    [Fact]
    public async Task ScriptProbe_ReadsTheExitCodeAndVersionOfAServedScript()
    {
        // present.ps1 prints another line before the version, so the probe must find "3.1.4" even
        // though it is not the first output line.
        var http = TestHttp.Serving(new()
        {
            ["/scripts/present.ps1"] = "Write-Output 'checking'; Write-Output '3.1.4'; exit 0",
            ["/scripts/absent.ps1"] = "exit 1",
        });
        var options = TestOptions.Wrap(TestOptions.Valid());
        // The validator uses the same options that define TestOptions.BaseUrl.
        var probe = new ScriptProbe(new ScriptValidator(options, Logger.None), http, Logger.None);
        var script = new PackageDetection { Kind = DetectionKind.Script, Path = $"{TestOptions.BaseUrl}/present.ps1" };

        var present = await probe.ProbeAsync(Package("p", script), DetectionScope.Machine, CancellationToken.None);
        var absent = await probe.ProbeAsync(Package("p", script with { Path = $"{TestOptions.BaseUrl}/absent.ps1" }), DetectionScope.Machine, CancellationToken.None);
        // A URL on a host outside TestOptions.BaseUrl must come back as a rejection message rather
        // than as an exception.
        var foreign = await probe.ProbeAsync(Package("p", script with { Path = "https://evil.test/present.ps1" }), DetectionScope.Machine, CancellationToken.None);

        Assert.Equal((true, "3.1.4"), (present.Installed, present.InstalledVersion));
        // Exit code 1 means not installed and carries no error.
        Assert.Equal((false, null), (absent.Installed, absent.ErrorMessage));
        Assert.StartsWith("Detection script rejected", foreign.ErrorMessage);
    }

    internal static SoftwarePackage Package(string id, PackageDetection? detection, string version = "1.0") => new()
    {
        Id = id,
        Identity = new PackageIdentity { Publisher = "Contoso", Product = id, Version = version },
        Detection = detection,
    };

    /// <summary>
    /// Both scopes, so the record is probed at Machine and at User scope.
    /// </summary>
    private static PackageDetection File(string path) =>
        new() { Kind = DetectionKind.File, Scope = DetectionScopeMode.Both, Path = path };

    /// <summary>
    /// Walks up from the build output until it finds the solution file; if none exists, Parent
    /// becomes null at the root and the loop throws.
    /// </summary>
    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!System.IO.File.Exists(Path.Combine(dir.FullName, "WelvoRa.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>Collects reports on the reporting thread, unlike Progress, which posts them.</summary>
    private sealed class SynchronousProgress(List<string> lines) : IProgress<string>
    {
        public void Report(string value) => lines.Add(value);
    }
}
