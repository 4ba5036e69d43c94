/*
 * Starts the service's pipe and detection hosted services around a real PipeServer on the
 * configured pipe name, with HTTP answered from the _served map, and connects a PipeClient as the
 * UI would. Status updates are queued in an unbounded channel and read in arrival order by
 * NextUpdateAsync and LastUpdateAsync, so each test consumes updates in the order the service sent
 * them. Tests send install, upgrade and detection requests and check both the immediate reply and
 * the updates that follow. xUnit creates a new instance for each test, so every test gets its own
 * server, client, executor and channel, and DisposeAsync shuts them down.
 */
using System.Diagnostics;
using System.Net;
using System.Threading.Channels;
using Serilog.Core;
using WelvoRa.Service;
using WelvoRa.Service.Detection;
using WelvoRa.Service.Execution;
using WelvoRa.Shared.Configuration;
using WelvoRa.Shared.Detection;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Logging;
using WelvoRa.Shared.Models;
using WelvoRa.Shared.Pipes;
using WelvoRa.Shared.Security;
using WelvoRa.Shared.Services;
using WelvoRa.Shared.Telemetry;
using Xunit;

namespace WelvoRa.Tests;

/// <summary>
/// The service joined as Program.cs joins it, driven through a real PipeClient; pwsh runs the
/// scripts the test serves.
/// </summary>
[Collection(nameof(WingetProbe))]
public sealed class ServiceTests : IAsyncLifetime
{
    /// <summary>
    /// The telemetry test changes these options; because each test has its own instance, the change
    /// never reaches another test.
    /// </summary>
    private readonly KioskOptions _options = TestOptions.Valid();
    /// <summary>
    /// ok.ps1 exits 0 and fail.ps1 exits 1. slow.ps1 sleeps three seconds, which keeps the executor
    /// busy long enough for a second request to arrive. catalog.json comes from the test's Data
    /// folder.
    /// </summary>
    private readonly Dictionary<string, string> _served = new()
    {
        ["/scripts/ok.ps1"] = "Write-Output 'hello from script'; exit 0",
        ["/scripts/fail.ps1"] = "Write-Output 'broken'; exit 1",
        ["/scripts/slow.ps1"] = "Start-Sleep -Seconds 3; exit 0",
        ["/catalog.json"] = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "catalog.json")),
    };
    /// <summary>
    /// Unbounded, so TryWrite in the client's event handler always succeeds and never blocks the
    /// client.
    /// </summary>
    private readonly Channel<InstallStatusResponse> _updates = Channel.CreateUnbounded<InstallStatusResponse>();
    private PipeServer _server = null!;
    private ScriptExecutor _executor = null!;
    private PipeServerHostedService _hosted = null!;
    private DetectionHostedService _detection = null!;
    private PipeClient _client = null!;

    public async Task InitializeAsync()
    {
        var http = TestHttp.Serving(_served);
        var options = TestOptions.Wrap(_options);
        _server = new PipeServer(_options.PipeName, Logger.None);
        _executor = new ScriptExecutor(http, new InstallLogWriter(Logger.None, Directory.CreateTempSubdirectory().FullName), options, Logger.None);
        var winget = new WingetProbe(Logger.None);
        _hosted = new PipeServerHostedService(options, new ScriptValidator(options, Logger.None), _executor, _server, winget, Logger.None);
        _detection = new DetectionHostedService(_server, new PackageCatalogService(http, options, Logger.None),
            new DetectionRunner([new FileProbe(), winget], Logger.None), winget, options, Logger.None);
        await _hosted.StartAsync(CancellationToken.None);
        await _detection.StartAsync(CancellationToken.None);

        _client = new PipeClient(_options.PipeName, Logger.None);
        // Subscribed before connecting, so no early update is missed.
        _client.OnStatusUpdate += status => _updates.Writer.TryWrite(status);
        // Setup fails if the pipe does not accept the client within ten seconds.
        Assert.True(await _client.ConnectAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token));
    }

    public async Task DisposeAsync()
    {
        // The client leaves first, so the server sees it disconnect before the services stop.
        await _client.DisposeAsync();
        await _detection.StopAsync(CancellationToken.None);
        await _hosted.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task InstallRequest_StreamsAcceptedRunningAndTheScriptsResult()
    {
        // Accepted is the direct reply; Running and the final result arrive later as broadcast
        // updates.
        Assert.Equal(InstallStatus.Accepted, (await SendAsync("ok.ps1")).Status);
        Assert.Equal(InstallStatus.Running, (await NextUpdateAsync()).Status);
        var done = await NextUpdateAsync();

        Assert.Equal(InstallStatus.Succeeded, done.Status);
        Assert.Equal(0, done.ExitCode);
        Assert.Contains("hello from script", done.Output);
        // The install log is written under the temporary directory given to InstallLogWriter.
        Assert.True(File.Exists(done.LogPath));

        await SendAsync("fail.ps1");
        // Skips the Running update to reach the failure result.
        await NextUpdateAsync();
        var failed = await NextUpdateAsync();
        Assert.Equal(InstallStatus.Failed, failed.Status);
        Assert.Equal(1, failed.ExitCode);
    }

    [Fact]
    public async Task InstallRequest_RejectsForeignUrlsAtOnceAndAnswersBusyWhileAScriptRuns()
    {
        var foreign = await _client.SendInstallRequestAsync(Request("https://evil.test/scripts/ok.ps1"), CancellationToken.None);
        // A script URL outside the base is refused in the direct reply, and the test reads no
        // updates for it.
        Assert.Equal(InstallStatus.Failed, foreign.Status);

        await SendAsync("slow.ps1");
        await NextUpdateAsync();
        while (!_executor.IsBusy) await Task.Delay(20);
        Assert.Equal(InstallStatus.Busy, (await SendAsync("ok.ps1")).Status);
        // The Busy reply adds no updates, so the next update read is slow.ps1's result.
        Assert.Equal(InstallStatus.Succeeded, (await NextUpdateAsync()).Status);
    }

    [Fact]
    public async Task WingetUpgradeRequest_UpgradesThroughWingetAndSucceeds()
    {
        // A fresh data copy gives Git.Git an upgrade to apply.
        ProbeTests.UseWingetStandIn();

        var accepted = await SendUpgradeAsync();
        var last = await LastUpdateAsync();

        Assert.Equal(InstallStatus.Accepted, accepted.Status);
        Assert.Equal(("Git.Git", InstallStatus.Succeeded), (last.PackageId, last.Status));
        // A new probe rereads the data file, which shows the upgrade really changed it.
        Assert.Equal("2.47.1", (await new WingetProbe(Logger.None).GetInventoryAsync())["Git.Git"].InstalledVersion);
    }

    [Fact]
    public async Task OneInstallationAtATime_OthersAreBusyFromAcceptanceUntilItEnds()
    {
        // An install waiting on its confirmation holds the slot: another install and an upgrade are refused.
        using var blocker = StartBlocker(out var preInstall);
        var (asked, release) = (new TaskCompletionSource(), new TaskCompletionSource());
        // Signals the test when the prompt arrives, then holds its answer until release, keeping
        // the first install parked in its pre-install confirmation.
        _client.OnConfirmRequest += async request =>
        {
            asked.SetResult();
            await release.Task;
            return new ConfirmResponse("ConfirmResponse", request.Id, ConfirmResult.Yes, DateTime.UtcNow);
        };

        await _client.SendInstallRequestAsync(Request($"{TestOptions.BaseUrl}/ok.ps1") with { PreInstall = preInstall }, CancellationToken.None);
        // Reaching this point means the install has reached its confirmation, so the slot is held.
        await asked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(InstallStatus.Busy, (await SendAsync("ok.ps1")).Status);
        Assert.Equal(InstallStatus.Busy, (await SendUpgradeAsync()).Status);
        // After the Yes answer, the install closes the process, runs ok.ps1 and succeeds.
        release.SetResult();
        Assert.Equal(InstallStatus.Succeeded, (await LastUpdateAsync()).Status);

        // A running winget upgrade holds it too; the stand-in prints nothing before pwsh has started.
        ProbeTests.UseWingetStandIn();
        Assert.Equal(InstallStatus.Accepted, (await SendUpgradeAsync()).Status);
        // Reading the first upgrade update before sending the install ensures the upgrade has
        // begun.
        Assert.Equal("Starting upgrade...", (await NextUpdateAsync()).Message);
        Assert.Equal(InstallStatus.Busy, (await SendAsync("ok.ps1")).Status);
        Assert.Equal(InstallStatus.Succeeded, (await LastUpdateAsync()).Status);
    }

    /// <summary>
    /// Runs once per answer.
    /// </summary>
    [Theory]
    [InlineData(ConfirmResult.No)]
    [InlineData(ConfirmResult.Yes)]
    public async Task ProcessCheck_AsksTheUserAndClosesTheProcessOnlyOnYes(ConfirmResult answer)
    {
        using var blocker = StartBlocker(out var preInstall);
        _client.OnConfirmRequest += request => Task.FromResult(new ConfirmResponse("ConfirmResponse", request.Id, answer, DateTime.UtcNow));

        await _client.SendInstallRequestAsync(Request($"{TestOptions.BaseUrl}/ok.ps1") with { PreInstall = preInstall }, CancellationToken.None);
        var last = await LastUpdateAsync();

        if (answer == ConfirmResult.No)
        {
            Assert.Equal(InstallStatus.Failed, last.Status);
            Assert.StartsWith("User cancelled", last.Message);
            Assert.False(blocker.HasExited);
            // The blocker was started with a 120-second sleep, so the test ends it itself when the
            // service left it running.
            blocker.Kill();
        }
        else
        {
            Assert.Equal(InstallStatus.Succeeded, last.Status);
            // On Yes, the service ended the process before running the script.
            Assert.True(blocker.HasExited);
        }
    }

    [Fact]
    public async Task DetectionRequest_IsAnsweredWithResultsForTheCatalog()
    {
        // A null package id requests results across the catalog, not for a single package.
        var results = await DetectAsync(null);

        Assert.Equal("DetectionResults", results.Type);
        var tool = Assert.Single(results.Results, r => r.PackageId == "contoso-tool");
        Assert.False(tool.Installed);
        // The expected message for a detection kind that none of the probes registered in setup
        // handles.
        Assert.Equal("kind not implemented", Assert.Single(results.Results, r => r.PackageId == "fabrikam-profile").ErrorMessage);
    }

    [Fact]
    public async Task DetectionRequest_ReadsTheWingetListAfreshEachTime()
    {
        var data = ProbeTests.UseWingetStandIn();
        Assert.Equal("2.44.0", Assert.Single((await DetectAsync("git")).Results).InstalledVersion);

        // Emptying the data file between two requests shows that each detection reads winget's
        // list again instead of reusing an earlier result.
        File.WriteAllText(data, "[]");

        Assert.False(Assert.Single((await DetectAsync("git")).Results).Installed);
    }

    [Fact]
    public async Task Telemetry_PostsTheStartupEventWithTokenAndOnlyWhenConfigured()
    {
        var posted = new TaskCompletionSource<(string? Token, string Body)>();
        var http = new TestHttp(request =>
        {
            // Captures the first request's token header and body; .Result reads the content
            // synchronously inside the handler.
            posted.TrySetResult((request.Headers.GetValues("X-Kiosk-Token").Single(), request.Content!.ReadAsStringAsync().Result));
            return new HttpResponseMessage(HttpStatusCode.Accepted);
        });
        // Assigning a URL and token is what enables telemetry for this service.
        _options.TelemetryUrl = "https://kiosk.test/telemetry";
        _options.TelemetryToken = "secret";
        var telemetry = new TelemetryService(TestOptions.Wrap(_options), "WelvoRa.Service", http, Logger.None);

        await telemetry.StartAsync(CancellationToken.None);
        var (token, body) = await posted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await telemetry.StopAsync(CancellationToken.None);

        Assert.Equal("secret", token);
        Assert.Contains("\"eventType\":\"startup\"", body);
        Assert.Contains("\"application\":\"WelvoRa.Service\"", body);

        // Built from a fresh Valid() options object without the URL and token assigned above, so
        // starting and stopping it must send no request at all.
        var silent = TestHttp.Serving([]);
        var disabled = new TelemetryService(TestOptions.Wrap(TestOptions.Valid()), "WelvoRa.Service", silent, Logger.None);
        await disabled.StartAsync(CancellationToken.None);
        await disabled.StopAsync(CancellationToken.None);
        Assert.Empty(silent.Requests);
    }

    private async Task<DetectionResults> DetectAsync(string? packageId)
    {
        var received = new TaskCompletionSource<DetectionResults>();
        // Subscribed before sending so a fast reply is not missed. Handlers are never removed, so
        // TrySetResult keeps a later reply from an earlier call's handler from throwing.
        _client.OnDetectionResults += results => received.TrySetResult(results);
        await _client.SendDetectionRequestAsync(new DetectionRequest("DetectionRequest", packageId, DateTime.UtcNow), CancellationToken.None);
        return await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>Runs a copy of sleep under a fresh name, and the pre-install check that finds it.</summary>
    private static Process StartBlocker(out PackagePreInstall preInstall)
    {
        // A unique name, so the process check matches only this copy.
        var name = "wvt" + Guid.NewGuid().ToString("N")[..10];
        var copy = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        // Copying /bin/sleep makes this helper Unix-only; the copy is then marked owner read and
        // execute so it can be started.
        File.Copy("/bin/sleep", copy);
        File.SetUnixFileMode(copy, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        preInstall = new PackagePreInstall { ProcessCheck = new PackageProcessCheck { ProcessName = name, Title = "Close it", Message = "It must close." } };
        // Sleeps 120 seconds, long enough to outlast the test unless something closes it.
        return Process.Start(copy, "120");
    }

    private static InstallRequest Request(string scriptUrl) => new(
        "InstallRequest", "contoso-tool", "Contoso Tool", scriptUrl, "tester", "test-machine", DateTime.UtcNow);

    private Task<InstallStatusResponse> SendAsync(string script) =>
        _client.SendInstallRequestAsync(Request($"{TestOptions.BaseUrl}/{script}"), CancellationToken.None);

    /// <summary>
    /// An upgrade carries an empty script URL; the winget id travels in PackageId.
    /// </summary>
    private Task<InstallStatusResponse> SendUpgradeAsync() =>
        _client.SendInstallRequestAsync(Request(string.Empty) with { Type = "WingetUpgradeRequest", PackageId = "Git.Git" }, CancellationToken.None);

    /// <summary>
    /// Each update gets 60 seconds, so a stalled service fails the test instead of hanging it.
    /// </summary>
    private async Task<InstallStatusResponse> NextUpdateAsync() =>
        await _updates.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(60));

    /// <summary>Skips the Running updates and returns the status that ends the request.</summary>
    private async Task<InstallStatusResponse> LastUpdateAsync()
    {
        InstallStatusResponse last;
        do last = await NextUpdateAsync();
        while (last.Status == InstallStatus.Running);
        return last;
    }
}
