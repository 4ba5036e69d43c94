/*
 * Tests for the shared library: URL checks in ScriptValidator, pipe connection and length-prefixed
 * framing, catalog JSON binding, catalog download and filtering through a stubbed HTTP factory,
 * and options validation. Services are built from TestOptions and Logger.None, and HTTP calls are
 * answered by TestHttp instead of a server. The catalog fixture is loaded once and shared by the
 * binding test and the service test.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Serilog.Core;
using WelvoRa.Shared.Configuration;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;
using WelvoRa.Shared.Pipes;
using WelvoRa.Shared.Security;
using WelvoRa.Shared.Serialization;
using WelvoRa.Shared.Services;
using Xunit;

namespace WelvoRa.Tests;

public class SharedLibraryTests
{
    /// <summary>
    /// Read once, when the class is first used, from Data/catalog.json in the build output; if the
    /// file is missing, every test in this class fails.
    /// </summary>
    private static readonly string CatalogJson = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "catalog.json"));

    /// <summary>
    /// Only the first URL is accepted. Each other case breaks one rule: plain http, user info, a
    /// literal or percent-encoded dot segment, another host, another port, another path, or a path
    /// that starts with the same text but is not under the scripts segment.
    /// </summary>
    [Theory]
    [InlineData("https://kiosk.test/scripts/tool.ps1", true)]
    [InlineData("http://kiosk.test/scripts/tool.ps1", false)]
    [InlineData("https://user:pw@kiosk.test/scripts/tool.ps1", false)]
    [InlineData("https://kiosk.test/scripts/../admin/tool.ps1", false)]
    [InlineData("https://kiosk.test/scripts/%2e%2e/admin/tool.ps1", false)]
    [InlineData("https://evil.test/scripts/tool.ps1", false)]
    [InlineData("https://kiosk.test:8443/scripts/tool.ps1", false)]
    [InlineData("https://kiosk.test/other/tool.ps1", false)]
    [InlineData("https://kiosk.test/scripts-other/tool.ps1", false)]
    public void ScriptValidator_AcceptsOnlyHttpsUrlsUnderBaseUrl(string url, bool expected)
    {
        var validator = new ScriptValidator(TestOptions.Wrap(TestOptions.Valid()), Logger.None);

        var (isValid, error) = validator.Validate(url);

        Assert.Equal(expected, isValid);
        // The test expects an error message exactly when the URL is rejected, and none when it
        // passes.
        Assert.Equal(expected, error is null);
    }

    [Fact]
    public async Task PipeClient_ConnectToAPipeNobodyServesGivesUpWithFalse()
    {
        // Valid() makes a new random pipe name on every call, so no server from another test
        // answers this connection.
        await using var client = new PipeClient(TestOptions.Valid().PipeName, Logger.None);

        // WaitAsync limits the test to 20 seconds: if ConnectAsync never returns, a
        // TimeoutException fails the test instead of leaving it hanging.
        var connected = await client.ConnectAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(20));

        Assert.False(connected);
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task PipeMessageFraming_RoundTripsAFrameAndReadsNullOnCleanClose()
    {
        var stream = new MemoryStream();
        var payload = Encoding.UTF8.GetBytes("{\"type\":\"InstallStatus\"}");
        await PipeMessageFraming.WriteMessageAsync(stream, payload, CancellationToken.None);
        // Rewind the stream so the reads start at the frame that was just written.
        stream.Position = 0;

        Assert.Equal(payload, await PipeMessageFraming.ReadMessageAsync(stream, CancellationToken.None));
        // The stream is now at its end, and the test expects null there rather than an exception.
        Assert.Null(await PipeMessageFraming.ReadMessageAsync(stream, CancellationToken.None));
    }

    [Fact]
    public async Task PipeMessageFraming_RejectsANegativeLength()
    {
        // The stream holds only a length header with every bit set, which the test expects to be
        // rejected as a negative length.
        var stream = new MemoryStream([0xFF, 0xFF, 0xFF, 0xFF]);

        await Assert.ThrowsAsync<InvalidOperationException>(() => PipeMessageFraming.ReadMessageAsync(stream, CancellationToken.None));
    }

    [Fact]
    public void CatalogJson_ReadsEnumsAsStringsAndNestedBlocks()
    {
        var catalog = JsonSerializer.Deserialize<PackageCatalog>(CatalogJson, KioskJsonOptions.Default)!;

        var tool = catalog.Packages[0];
        Assert.Equal(PackageKind.Driver, tool.Identity.Kind);
        Assert.Equal(Architecture.Arm64, tool.Identity.Architecture);
        Assert.Equal(InstallKind.Script, tool.Install!.Kind);
        Assert.Equal(RebootBehavior.After, tool.Install.RebootBehavior);
        Assert.Equal([0, 5], tool.Install.ExitCodes!.Success);
        Assert.Equal([3010], tool.Install.ExitCodes.RebootRequired);
        Assert.Equal("tool", tool.PreInstall!.ProcessCheck!.ProcessName);
        Assert.Equal(DetectionKind.File, tool.Detection!.Kind);
        Assert.Equal(DetectionScopeMode.Machine, tool.Detection.Scope);
        Assert.Equal(DetectionOp.VersionGreaterOrEqual, tool.Detection.Op);
        Assert.Equal("Contoso · Driver", tool.Subtitle);
        Assert.True(tool.IsExecutable);
        // The third entry covers the other enum values: an App that is detected only by Exists.
        Assert.Equal(PackageKind.App, catalog.Packages[2].Identity.Kind);
        Assert.Equal(DetectionOp.Exists, catalog.Packages[2].Detection!.Op);
    }

    [Fact]
    public async Task GetCatalogAsync_DropsEntriesWithNeitherInstallNorUserConfig()
    {
        // The body is served at /catalog.json, the path of PackagesUrl in TestOptions.
        var http = TestHttp.Serving(new() { ["/catalog.json"] = CatalogJson });
        var service = new PackageCatalogService(http, TestOptions.Wrap(TestOptions.Valid()), Logger.None);

        var catalog = await service.GetCatalogAsync(CancellationToken.None);

        // The fixture holds more entries than these three, and the expected order matches the file
        // order.
        Assert.Equal(["contoso-tool", "fabrikam-profile", "git"], catalog.Packages.Select(p => p.Id));
    }

    [Fact]
    public async Task GetCatalogAsync_ReportsNotFoundAsHttpRequestException()
    {
        // No paths are served, so every request gets a 404.
        var http = TestHttp.Serving([]);
        var service = new PackageCatalogService(http, TestOptions.Wrap(TestOptions.Valid()), Logger.None);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => service.GetCatalogAsync(CancellationToken.None));

        Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
    }

    [Fact]
    public void KioskOptionsValidator_FailsOnBadBaseUrlAndPassesAGoodConfiguration()
    {
        var validator = new KioskOptionsValidator();
        var bad = TestOptions.Valid();
        // Only the scheme differs from the valid options, so this one change is enough to fail
        // validation.
        bad.BaseUrl = "http://kiosk.test/scripts";

        var failed = validator.Validate(null, bad);

        Assert.True(failed.Failed);
        // The message names the configuration key, so the operator can find the bad setting.
        Assert.Contains("Kiosk:BaseUrl", failed.FailureMessage);
        Assert.True(validator.Validate(null, TestOptions.Valid()).Succeeded);
    }
}
