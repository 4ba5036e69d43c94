/*
 * Tests for UI classes that do not need WPF: the SQLite history and user-config stores, each in
 * its own temp directory, the action labels and failure badges of PackageCardViewModel, and
 * UserScriptExecutor fed by TestHttp. Package records come from ProbeTests.Package, and history
 * rows come from the Entry helper, whose exit code also marks which row is which.
 */
using Serilog.Core;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Logging;
using WelvoRa.Shared.Models;
using WelvoRa.Shared.Security;
using WelvoRa.UI.History;
using WelvoRa.UI.Services;
using WelvoRa.UI.ViewModels;
using Xunit;

namespace WelvoRa.Tests;

/// <summary>The UI's classes that touch no WPF type.</summary>
public class UiTests
{
    [Fact]
    public async Task InstallHistoryStore_ReadsNewestFirstOnePerPackageAndKeepsTheNewest200()
    {
        // Each store gets a new temp directory, so no data from an earlier run or another test is
        // read back.
        var store = new SqliteInstallHistoryStore(Logger.None, Directory.CreateTempSubdirectory().FullName);
        await store.InitializeAsync(CancellationToken.None);
        // Exit code i marks the insert order. i % 3 rotates through pkg-0 to pkg-2, and even i
        // succeed: the last row, i = 204, is pkg-0 and Succeeded, and pkg-2 was last written at i
        // = 203.
        for (var i = 0; i < 205; i++)
            await store.RecordAsync(Entry($"pkg-{i % 3}", i % 2 == 0 ? InstallStatus.Succeeded : InstallStatus.Failed, i), CancellationToken.None);

        // The limit of 1000 is above the cap, so a count of 200 can only come from the store
        // trimming old rows.
        var all = await store.GetAllAsync(1000, CancellationToken.None);
        var latest = await store.GetLatestByPackageAsync(CancellationToken.None);

        Assert.Equal(200, all.Count);
        Assert.Equal(204, all[0].ExitCode);
        // Keeping the newest 200 of 205 drops i = 0 to 4, so the oldest row left has exit code 5.
        Assert.Equal(5, all[^1].ExitCode);
        Assert.Equal(3, latest.Count);
        // Reading the same package as PKG-0 and pkg-0 checks that lookups ignore case.
        Assert.Equal((204, InstallStatus.Succeeded), (latest["PKG-0"].ExitCode, latest["pkg-0"].Status));
        Assert.Equal(203, latest["pkg-2"].ExitCode);
    }

    [Fact]
    public async Task UserConfigStateStore_ReplacesTheRowOfAUserAndPackageAndKeepsUsersApart()
    {
        var store = new SqliteUserConfigStateStore(Logger.None, Directory.CreateTempSubdirectory().FullName);
        await store.InitializeAsync(CancellationToken.None);
        // The second upsert uses the same user and package, so it has to replace the Failed row,
        // not add a second one.
        await store.UpsertAsync(new UserConfigState("S-1", "profile", UserConfigStatus.Failed, 1, DateTime.UtcNow), CancellationToken.None);
        await store.UpsertAsync(new UserConfigState("S-1", "profile", UserConfigStatus.Applied, 0, DateTime.UtcNow, "done", "/tmp/x.log"), CancellationToken.None);
        await store.UpsertAsync(new UserConfigState("S-2", "other", UserConfigStatus.Applied, 0, DateTime.UtcNow), CancellationToken.None);

        var states = await store.GetForUserAsync("S-1", CancellationToken.None);

        // S-2's row must not appear, and S-1 must have only its later Applied row.
        var state = Assert.Single(states).Value;
        Assert.Equal((UserConfigStatus.Applied, 0, "done"), (state.Status, state.ExitCode, state.Output));
    }

    /// <summary>
    /// The "update" row differs from "detected" only in the detected version, 1.0 instead of 2.0.
    /// The config rows show that once the install has succeeded, the label follows the user-config
    /// part.
    /// </summary>
    public static TheoryData<string, bool, bool, bool, InstallStatus?, UserConfigStatus?, string, bool> CardStates => new()
    {
        // case, install part, user part, detected installed, last attempt, user config, label, needs system install
        { "not installed", true, false, false, null, null, "Install", true },
        { "detected", true, false, true, null, null, "Reinstall", false },
        { "update", true, false, true, null, null, "Update", true },
        { "last failed", true, false, true, InstallStatus.Failed, null, "Retry install", true },
        { "config pending", true, true, false, InstallStatus.Succeeded, null, "Configure", false },
        { "config applied", true, true, false, InstallStatus.Succeeded, UserConfigStatus.Applied, "Reinstall", false },
        { "config only", false, true, false, null, null, "Set up", false },
        { "config only failed", false, true, false, null, UserConfigStatus.Failed, "Reconfigure", false },
    };

    [Theory]
    [MemberData(nameof(CardStates))]
    public void PackageCard_ActionLabelFollowsTheOutstandingPart(
        string state, bool installPart, bool userPart, bool detected, InstallStatus? last, UserConfigStatus? config, string label, bool needsSystem)
    {
        var script = new PackageInstall { Kind = InstallKind.Script, Source = "https://kiosk.test/scripts/x.ps1" };
        // The same script serves as the install part, the user part, or both, so each row differs
        // only in which parts exist.
        var package = ProbeTests.Package("p", null, "2.0") with { Install = installPart ? script : null, UserConfig = userPart ? script : null };
        var card = new PackageCardViewModel(package)
        {
            Detection = detected ? DetectionResult.ForInstalled(package, DetectionScope.Machine, DetectionKind.File, state == "update" ? "1.0" : "2.0") : null,
            LastAttempt = last is { } status ? Entry("p", status, 1) : null,
            UserConfig = config is { } applied ? new UserConfigState("S-1", "p", applied, 2, DateTime.UtcNow) : null,
        };

        Assert.Equal((label, needsSystem), (card.ActionLabel, card.NeedsSystemInstall));
    }

    [Fact]
    public void PackageCard_ReportsTheInstallFailureBeforeTheConfigFailure()
    {
        var script = new PackageInstall { Kind = InstallKind.Script, Source = "https://kiosk.test/scripts/x.ps1" };
        var card = new PackageCardViewModel(ProbeTests.Package("p", null) with { Install = script, UserConfig = script })
        {
            // The config failure carries Output, so its log can be shown while it is the only
            // failure.
            UserConfig = new UserConfigState("S-1", "p", UserConfigStatus.Failed, 2, DateTime.UtcNow, Output: "config log"),
        };
        Assert.Equal(("Setup failed - exit 2", true), (card.FailureBadgeText, card.CanShowLog));

        // An install failure is then added; it takes over the badge, and the test expects the log
        // button to turn off.
        card.LastAttempt = Entry("p", InstallStatus.Failed, 1);

        Assert.Equal(("Failed - exit 1", false), (card.FailureBadgeText, card.CanShowLog));
    }

    [Fact]
    public async Task UserScriptExecutor_RunsAServedScriptAndRefusesForeignUrls()
    {
        // The path matches BaseUrl plus /config.ps1, so the validator accepts the first run.
        var http = TestHttp.Serving(new() { ["/scripts/config.ps1"] = "Write-Output 'configured'; exit 0" });
        var options = TestOptions.Wrap(TestOptions.Valid());
        var executor = new UserScriptExecutor(new ScriptValidator(options, Logger.None), http,
            new InstallLogWriter(Logger.None, Directory.CreateTempSubdirectory().FullName), Logger.None);
        var config = new PackageInstall { Kind = InstallKind.Script, Source = $"{TestOptions.BaseUrl}/config.ps1", TimeoutMinutes = 1 };

        var ok = await executor.RunAsync("profile", config, CancellationToken.None);
        // A URL on another host, which the test expects to fail with no exit code.
        var foreign = await executor.RunAsync("profile", config with { Source = "https://evil.test/config.ps1" }, CancellationToken.None);

        Assert.Equal((true, 0), (ok.Success, ok.ExitCode));
        Assert.Contains("configured", ok.Output);
        Assert.True(File.Exists(ok.LogPath));
        Assert.False(foreign.Success);
        Assert.Null(foreign.ExitCode);
        // One request in total shows that the foreign URL was refused before any download.
        Assert.Single(http.Requests);
    }

    /// <summary>
    /// Builds a history row whose error text is set only for failures; tests use the exit code to
    /// tell the rows apart.
    /// </summary>
    private static InstallHistoryEntry Entry(string packageId, InstallStatus status, int exitCode) => new(
        null, packageId, "Contoso", packageId, "2.0", PackageKind.App, status, exitCode,
        status == InstallStatus.Failed ? "it failed" : null, "tester", "machine", 1.5, DateTime.UtcNow);
}
