using Serilog;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;
using WelvoRa.Shared.Scripts;
using WelvoRa.Shared.Security;

namespace WelvoRa.Shared.Detection;

/// <summary>
/// Detects a package by running the detection script at Path: exit 0 is installed, with the
/// last non-empty output line as the version; any other exit code is not installed.
/// </summary>
public sealed class ScriptProbe : IDetectionProbe
{
    private const int DefaultTimeoutSeconds = 30;

    private readonly IScriptValidator _validator;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger _logger;

    public ScriptProbe(IScriptValidator validator, IHttpClientFactory httpClientFactory, ILogger logger)
    {
        _validator = validator;
        _httpClientFactory = httpClientFactory;
        _logger = logger.ForContext<ScriptProbe>();
    }

    public DetectionKind Kind => DetectionKind.Script;

    public async Task<DetectionResult> ProbeAsync(SoftwarePackage package, DetectionScope scope, CancellationToken cancellationToken)
    {
        var detection = package.Detection!;
        var url = detection.Path ?? string.Empty;
        var (isValid, error) = _validator.Validate(url);
        if (!isValid)
            return DetectionResult.Error(package.Id, scope, Kind, $"Detection script rejected: {error}");

        var timeoutSeconds = detection.TimeoutSeconds ?? DefaultTimeoutSeconds;
        ScriptRunResult run;
        try
        {
            run = await PowerShellScriptRunner.RunAsync(
                _httpClientFactory.CreateClient(), url, TimeSpan.FromSeconds(timeoutSeconds), _logger, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return DetectionResult.Error(package.Id, scope, Kind, $"Detection script failed to run: {ex.Message}");
        }

        if (run.TimedOut)
            return DetectionResult.Error(package.Id, scope, Kind, $"Detection script timed out after {timeoutSeconds}s");
        if (run.ExitCode != 0)
            return DetectionResult.NotInstalled(package.Id, scope, Kind);

        var version = run.Output.Split('\n').Select(line => line.Trim()).LastOrDefault(line => line.Length > 0);
        return DetectionResult.ForInstalled(package, scope, Kind, version);
    }
}
