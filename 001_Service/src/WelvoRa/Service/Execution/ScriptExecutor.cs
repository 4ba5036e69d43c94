using Microsoft.Extensions.Options;
using Serilog;
using WelvoRa.Shared.Configuration;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Logging;
using WelvoRa.Shared.Models;
using WelvoRa.Shared.Pipes;
using WelvoRa.Shared.Scripts;

namespace WelvoRa.Service.Execution;

/// <summary>
/// Runs install scripts one at a time with Kiosk:ScriptTimeoutMinutes, judges the exit code by
/// the default <see cref="InstallExitCodes"/> and writes the transcript to its own log file.
/// </summary>
public sealed class ScriptExecutor : IScriptExecutor
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly InstallLogWriter _logWriter;
    private readonly KioskOptions _options;
    private readonly ILogger _logger;
    private int _busy;

    public ScriptExecutor(IHttpClientFactory httpClientFactory, InstallLogWriter logWriter, IOptions<KioskOptions> options, ILogger logger)
    {
        _httpClientFactory = httpClientFactory;
        _logWriter = logWriter;
        _options = options.Value;
        _logger = logger.ForContext<ScriptExecutor>();
    }

    public bool IsBusy => Volatile.Read(ref _busy) == 1;

    public async Task<InstallStatusResponse> ExecuteAsync(InstallRequest request, CancellationToken cancellationToken)
    {
        // Only the request that takes the flag runs; any other ends at once without its script.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            _logger.Warning("Install of '{PackageId}' refused — another installation is in progress", request.PackageId);
            return new InstallStatusResponse(
                Type: PipeMessageTypes.InstallStatus,
                PackageId: request.PackageId,
                Status: InstallStatus.Failed,
                ExitCode: null,
                Message: "Another installation is already in progress.",
                DurationSeconds: null,
                Timestamp: DateTime.UtcNow);
        }

        try
        {
            var run = await PowerShellScriptRunner.RunAsync(
                _httpClientFactory.CreateClient(), request.ScriptUrl,
                TimeSpan.FromMinutes(_options.ScriptTimeoutMinutes), _logger, cancellationToken).ConfigureAwait(false);

            var (success, message) = run.Judge(new InstallExitCodes());

            var header = string.Join(Environment.NewLine,
                $"Package:      {request.PackageId} ({request.PackageName})",
                $"Script:       {request.ScriptUrl}",
                $"Requested by: {request.RequestedBy} on {request.MachineName}",
                $"Result:       {message}",
                $"Duration:     {run.Duration.TotalSeconds:N1}s");
            var logPath = _logWriter.Write(request.PackageId, request.RequestedBy, header, run.Output);

            return new InstallStatusResponse(
                Type: PipeMessageTypes.InstallStatus,
                PackageId: request.PackageId,
                Status: success ? InstallStatus.Succeeded : InstallStatus.Failed,
                ExitCode: run.ExitCode,
                Message: message,
                DurationSeconds: run.Duration.TotalSeconds,
                Timestamp: DateTime.UtcNow,
                Output: InstallLog.Cap(run.Output, logPath ?? string.Empty),
                LogPath: logPath);
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }
}
