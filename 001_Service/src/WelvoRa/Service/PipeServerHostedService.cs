using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;
using WelvoRa.Service.Execution;
using WelvoRa.Shared.Configuration;
using WelvoRa.Shared.Detection;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;
using WelvoRa.Shared.Pipes;
using WelvoRa.Shared.Security;

namespace WelvoRa.Service;

/// <summary>
/// Hosted background service that owns the named-pipe server lifecycle.
///
/// <para>
/// <see cref="IPipeServer"/> is registered as a singleton; this service subscribes to
/// <see cref="IPipeServer.OnInstallRequest"/> and starts / stops the server as the
/// .NET host transitions. Incoming requests are validated, checked against a running
/// installation, and dispatched to the script executor or to winget.
/// </para>
/// </summary>
public sealed class PipeServerHostedService : BackgroundService
{
    private readonly KioskOptions _options;
    private readonly IScriptValidator _scriptValidator;
    private readonly IScriptExecutor _scriptExecutor;
    private readonly IPipeServer _pipeServer;
    private readonly WingetProbe _wingetProbe;
    private readonly ILogger _logger;

    // The accepted install or upgrade that holds the one installation slot, from its acceptance
    // until it ends; null when none does.
    private InstallRequest? _activeRequest;

    public PipeServerHostedService(
        IOptions<KioskOptions> options,
        IScriptValidator scriptValidator,
        IScriptExecutor scriptExecutor,
        IPipeServer pipeServer,
        WingetProbe wingetProbe,
        ILogger logger)
    {
        _options = options.Value;
        _scriptValidator = scriptValidator;
        _scriptExecutor = scriptExecutor;
        _pipeServer = pipeServer;
        _wingetProbe = wingetProbe;
        // Tags every event from this service with its source context.
        _logger = logger.ForContext<PipeServerHostedService>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Subscribed before the server starts, so no request can arrive without a handler
        // attached.
        _pipeServer.OnInstallRequest += HandleInstallRequestAsync;

        _logger.Information("Starting pipe server hosted service on pipe '{PipeName}'", _options.PipeName);

        await _pipeServer.StartAsync(stoppingToken).ConfigureAwait(false);

        // Keep the hosted service alive until the host signals shutdown.
        try
        {
            await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected — host is shutting down.
        }

        _logger.Information("Stopping pipe server hosted service");

        // If a script is actively running, wait up to 60 s for it to finish before
        // tearing down the pipe server.
        if (_scriptExecutor.IsBusy)
        {
            _logger.Information("Waiting for active script to complete before shutdown (max 60s)...");

            var shutdownTimeout = TimeSpan.FromSeconds(60);
            var elapsed = System.Diagnostics.Stopwatch.StartNew();

            while (_scriptExecutor.IsBusy && elapsed.Elapsed < shutdownTimeout)
            {
                // No token here: stoppingToken is already cancelled, and passing it would end the
                // wait at once.
                await Task.Delay(500).ConfigureAwait(false);
            }

            if (_scriptExecutor.IsBusy)
            {
                _logger.Warning("Shutdown timeout exceeded — active script still running after 60s");
            }
            else
            {
                _logger.Information("Active script completed, proceeding with shutdown");
            }
        }

        // CancellationToken.None because stoppingToken is cancelled by this point.
        await _pipeServer.StopAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates and queues an incoming install request. Inside the result's
    /// <see cref="InstallRequestResult.AfterResponseAsync"/>, the existing
    /// process-check + script-execute pipeline runs asynchronously:
    /// confirm first (if a process check is present), then send a real-progress
    /// <see cref="InstallStatusResponse.Status"/> = <see cref="InstallStatus.Running"/>,
    /// then execute the PowerShell script. The pipe server sends the immediate response
    /// before invoking the callback, so the console gets a reply regardless of how long
    /// the user takes to confirm or how long the script runs.
    /// </summary>
    private Task<InstallRequestResult> HandleInstallRequestAsync(InstallRequest request)
    {
        // Winget upgrade requests share the InstallRequest envelope but are dispatched to
        // a different pipeline — no script to validate / execute.
        if (string.Equals(request.Type, PipeMessageTypes.WingetUpgradeRequest, StringComparison.Ordinal))
        {
            // Checked before script validation because a winget request carries no script URL to
            // validate.
            return HandleWingetUpgradeAsync(request);
        }

        // Validated before the slot is claimed, so a rejected script never occupies it.
        var (valid, errorMessage) = _scriptValidator.Validate(request.ScriptUrl);

        if (!valid)
        {
            _logger.Warning(
                "Install request rejected for package '{PackageId}' — validation failed: {ErrorMessage}",
                request.PackageId, errorMessage);

            return Task.FromResult(new InstallRequestResult(
                new InstallStatusResponse(
                    Type: PipeMessageTypes.InstallStatus,
                    PackageId: request.PackageId,
                    Status: InstallStatus.Failed,
                    ExitCode: null,
                    Message: errorMessage,
                    DurationSeconds: null,
                    Timestamp: DateTime.UtcNow),
                AfterResponseAsync: null));
        }

        // Atomically claims the slot only when it is empty; of two concurrent requests exactly one
        // wins, and the other gets Busy with no deferred work.
        if (Interlocked.CompareExchange(ref _activeRequest, request, null) is not null)
        {
            _logger.Warning(
                "Install request rejected for package '{PackageId}' — another installation is in progress",
                request.PackageId);

            return Task.FromResult(new InstallRequestResult(
                new InstallStatusResponse(
                    Type: PipeMessageTypes.InstallStatus,
                    PackageId: request.PackageId,
                    Status: InstallStatus.Busy,
                    ExitCode: null,
                    Message: "Another installation is already in progress.",
                    DurationSeconds: null,
                    Timestamp: DateTime.UtcNow),
                AfterResponseAsync: null));
        }

        _logger.Information(
            "Install request accepted for package '{PackageId}' ({PackageName}). PreInstall present: {HasPreInstall}",
            request.PackageId, request.PackageName, request.PreInstall is not null);

        // Build the deferred work BEFORE returning so the closure captures `request` for
        // both the immediate response message and the later background work.
        var immediateResponse = new InstallStatusResponse(
            Type: PipeMessageTypes.InstallStatus,
            PackageId: request.PackageId,
            Status: InstallStatus.Accepted,
            ExitCode: null,
            Message: "Installation request accepted.",
            DurationSeconds: null,
            Timestamp: DateTime.UtcNow);

        // Runs only after the pipe server has sent the immediate response; every exit path,
        // including a declined confirmation, releases the slot in the finally block.
        async Task AfterResponseAsync(CancellationToken ct)
        {
            try
            {
                // ── Pre-install user confirmation ─────────────────────────────
                // 1. If the package declares a pre-install process check, ask the user
                // to confirm closing the running process before installing.
                var processCheck = request.PreInstall?.ProcessCheck;
                if (processCheck is not null)
                {
                    var confirmed = await EvaluateProcessCheckAsync(request, processCheck, ct).ConfigureAwait(false);
                    if (!confirmed)
                    {
                        // EvaluateProcessCheckAsync has already sent the Failed status for this
                        // outcome, so nothing more is sent here.
                        return;
                    }
                }

                var runningResponse = new InstallStatusResponse(
                    Type: PipeMessageTypes.InstallStatus,
                    PackageId: request.PackageId,
                    Status: InstallStatus.Running,
                    ExitCode: null,
                    Message: "Installation in progress...",
                    DurationSeconds: null,
                    Timestamp: DateTime.UtcNow);

                // 2. Push Running status report to the dialog
                await _pipeServer.SendStatusAsync(runningResponse, ct).ConfigureAwait(false);

                // 3. Install application from given installer url.
                var result = await _scriptExecutor.ExecuteAsync(request, ct).ConfigureAwait(false);

                // Freed before the client hears the result, so its next request is not refused.
                Interlocked.CompareExchange(ref _activeRequest, null, request);
                await _pipeServer.SendStatusAsync(result, ct).ConfigureAwait(false);

                _logger.Information(
                    "Installation completed for package '{PackageId}' with status {Status}",
                    request.PackageId, result.Status);
            }
            catch (Exception ex)
            {
                _logger.Error(ex,
                    "Unexpected error during background installation of package '{PackageId}'",
                    request.PackageId);

                try
                {
                    var failureResponse = new InstallStatusResponse(
                        Type: PipeMessageTypes.InstallStatus,
                        PackageId: request.PackageId,
                        Status: InstallStatus.Failed,
                        ExitCode: null,
                        Message: $"Unexpected error: {ex.Message}",
                        DurationSeconds: null,
                        Timestamp: DateTime.UtcNow);

                    // CancellationToken.None so the failure is still reported when the exception
                    // came from cancellation of ct.
                    await _pipeServer.SendStatusAsync(failureResponse, CancellationToken.None)
                                     .ConfigureAwait(false);
                }
                catch (Exception sendEx)
                {
                    _logger.Error(sendEx,
                        "Failed to send error status for package '{PackageId}'",
                        request.PackageId);
                }
            }
            finally
            {
                // Compares against this request, so it clears the slot only while this request
                // still holds it; after the earlier release it is a no-op.
                Interlocked.CompareExchange(ref _activeRequest, null, request);
            }
        }

        // Completes synchronously; all slow work is deferred to AfterResponseAsync.
        return Task.FromResult(new InstallRequestResult(immediateResponse, AfterResponseAsync));
    }

    /// <summary>
    /// Validates and queues an incoming winget upgrade request. Distinct from the normal
    /// install path: there is no script to validate and no PreInstall confirmation prompt;
    /// the work is delegated to <see cref="WingetProbe"/>.
    /// Reuses the same per-pipe InstallStatusResponse stream the console subscribes to.
    /// </summary>
    private Task<InstallRequestResult> HandleWingetUpgradeAsync(InstallRequest request)
    {
        // Same slot as script installs, so a winget upgrade and a script install never run at the
        // same time.
        if (Interlocked.CompareExchange(ref _activeRequest, request, null) is not null)
        {
            _logger.Warning(
                "Winget upgrade request rejected for '{PackageId}' — another installation is in progress",
                request.PackageId);

            return Task.FromResult(new InstallRequestResult(
                new InstallStatusResponse(
                    Type: PipeMessageTypes.InstallStatus,
                    PackageId: request.PackageId,
                    Status: InstallStatus.Busy,
                    ExitCode: null,
                    Message: "Another installation is already in progress.",
                    DurationSeconds: null,
                    Timestamp: DateTime.UtcNow),
                AfterResponseAsync: null));
        }

        _logger.Information(
            "Winget upgrade request accepted for '{PackageId}' (requested by {User})",
            request.PackageId, request.RequestedBy);

        var immediateResponse = new InstallStatusResponse(
            Type: PipeMessageTypes.InstallStatus,
            PackageId: request.PackageId,
            Status: InstallStatus.Accepted,
            ExitCode: null,
            Message: "Upgrade request accepted.",
            DurationSeconds: null,
            Timestamp: DateTime.UtcNow);

        async Task AfterResponseAsync(CancellationToken ct)
        {
            try
            {
                // The async lambda becomes an async void callback, so an exception escaping it
                // would not reach the catch below; the inner try keeps it contained. With no
                // synchronization context, callbacks are queued to the thread pool and may be sent
                // after the terminal status.
                var progress = new Progress<string>(async msg =>
                {
                    try
                    {
                        await _pipeServer.SendStatusAsync(new InstallStatusResponse(
                            Type: PipeMessageTypes.InstallStatus,
                            PackageId: request.PackageId,
                            Status: InstallStatus.Running,
                            ExitCode: null,
                            Message: msg,
                            DurationSeconds: null,
                            Timestamp: DateTime.UtcNow), ct).ConfigureAwait(false);
                    }
                    catch { /* progress channel is best-effort */ }
                });

                // Initial Running signal before the upgrade starts.
                await _pipeServer.SendStatusAsync(new InstallStatusResponse(
                    Type: PipeMessageTypes.InstallStatus,
                    PackageId: request.PackageId,
                    Status: InstallStatus.Running,
                    ExitCode: null,
                    Message: "Starting upgrade...",
                    DurationSeconds: null,
                    Timestamp: DateTime.UtcNow), ct).ConfigureAwait(false);

                // A null error message on failure falls back to "Upgrade failed." in the terminal
                // response.
                var (success, errorMessage) = await _wingetProbe.UpgradeAsync(
                    request.PackageId, progress, ct).ConfigureAwait(false);

                var terminal = new InstallStatusResponse(
                    Type: PipeMessageTypes.InstallStatus,
                    PackageId: request.PackageId,
                    Status: success ? InstallStatus.Succeeded : InstallStatus.Failed,
                    ExitCode: null,
                    Message: success ? "Upgrade completed successfully." : (errorMessage ?? "Upgrade failed."),
                    DurationSeconds: null,
                    Timestamp: DateTime.UtcNow);

                // Released before the terminal status is sent, so the client's next request is not
                // refused as Busy.
                Interlocked.CompareExchange(ref _activeRequest, null, request);
                await _pipeServer.SendStatusAsync(terminal, ct).ConfigureAwait(false);

                _logger.Information(
                    "Winget upgrade completed for '{PackageId}' with status {Status} ({Message})",
                    request.PackageId, terminal.Status, terminal.Message);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Winget upgrade threw for '{PackageId}'", request.PackageId);
                try
                {
                    await _pipeServer.SendStatusAsync(new InstallStatusResponse(
                        Type: PipeMessageTypes.InstallStatus,
                        PackageId: request.PackageId,
                        Status: InstallStatus.Failed,
                        ExitCode: null,
                        Message: $"Unexpected error: {ex.Message}",
                        DurationSeconds: null,
                        Timestamp: DateTime.UtcNow), CancellationToken.None).ConfigureAwait(false);
                }
                catch { /* pipe may have closed */ }
            }
            finally
            {
                // No-op if the slot was already released above; still needed for the exception and
                // cancellation paths.
                Interlocked.CompareExchange(ref _activeRequest, null, request);
            }
        }

        return Task.FromResult(new InstallRequestResult(immediateResponse, AfterResponseAsync));
    }

    /// <summary>
    /// Pre-install user-confirmation gate. Locates running processes whose name matches
    /// <paramref name="processCheck"/>'s ProcessName and, when at least one is found,
    /// sends a <see cref="ConfirmRequest"/> to the Admin Console and waits for the user
    /// to answer.
    ///
    /// <para>On confirmation, all matching processes are killed (best-effort — continues
    /// the install if a kill fails) and the method returns <c>true</c>.</para>
    ///
    /// <para>On any other answer, or if the confirmation fails, the install is aborted and
    /// the method returns <c>false</c>. The caller already holds a non-null
    /// <c>processCheck</c>; when no matching processes are running we skip the prompt and
    /// return <c>true</c> so a normal install can proceed.</para>
    /// </summary>
    private async Task<bool> EvaluateProcessCheckAsync(
        InstallRequest request,
        PackageProcessCheck processCheck,
        CancellationToken ct)
    {
        // GetProcessesByName expects a name without the extension: "Editor.EXE" becomes "Editor".
        var bareName = StripExeSuffix(processCheck.ProcessName);

        _logger.Information(
            "Pre-install check for package '{PackageId}': looking for process '{ProcessName}'",
            request.PackageId, processCheck.ProcessName);

        await _pipeServer.SendStatusAsync(new InstallStatusResponse(
            Type: PipeMessageTypes.InstallStatus,
            PackageId: request.PackageId,
            Status: InstallStatus.Running,
            ExitCode: null,
            Message: $"Checking whether {processCheck.ProcessName} is running...",
            DurationSeconds: null,
            Timestamp: DateTime.UtcNow), ct).ConfigureAwait(false);

        var matching = SafeGetProcessesByName(bareName);
        // With no matching process there is nothing to close, so no prompt is shown and the
        // install goes ahead.
        if (matching.Length == 0)
        {
            _logger.Information(
                "Pre-install check for package '{PackageId}': no '{ProcessName}' processes running — proceeding",
                request.PackageId, processCheck.ProcessName);
            return true;
        }

        _logger.Information(
            "Pre-install check for package '{PackageId}': found {Count} '{ProcessName}' process(es) (PIDs: {Pids}); prompting user",
            request.PackageId, matching.Length, processCheck.ProcessName,
            string.Join(",", matching.Select(p => p.Id)));

        // Dispose the snapshot up front — these are short-lived snapshots.
        DisposeAll(matching);

        await _pipeServer.SendStatusAsync(new InstallStatusResponse(
            Type: PipeMessageTypes.InstallStatus,
            PackageId: request.PackageId,
            Status: InstallStatus.Running,
            ExitCode: null,
            Message: $"Waiting for confirmation: {processCheck.Title}",
            DurationSeconds: null,
            Timestamp: DateTime.UtcNow), ct).ConfigureAwait(false);

        // The "N" format gives 32 hex digits with no hyphens; the id pairs this prompt with its
        // answer.
        var requestId = Guid.NewGuid().ToString("N");
        var confirm = new ConfirmRequest(
            Type: PipeMessageTypes.ConfirmRequest,
            Id: requestId,
            PackageId: request.PackageId,
            Title: processCheck.Title,
            Message: processCheck.Message,
            Timestamp: DateTime.UtcNow);

        ConfirmResult answer;
        try
        {
            // Any exception, cancellation included, aborts the install instead of proceeding
            // unconfirmed.
            answer = await _pipeServer.RequestConfirmAsync(confirm, ct).ConfigureAwait(false);
        }
        catch (Exception confirmEx)
        {
            _logger.Error(confirmEx,
                "Pre-install confirmation failed for package '{PackageId}' — aborting install",
                request.PackageId);

            // CancellationToken.None so the abort is reported even when ct caused the failure; a
            // throw from this send reaches the caller's catch.
            await _pipeServer.SendStatusAsync(new InstallStatusResponse(
                Type: PipeMessageTypes.InstallStatus,
                PackageId: request.PackageId,
                Status: InstallStatus.Failed,
                ExitCode: null,
                Message: $"Pre-install confirmation failed: {confirmEx.Message}",
                DurationSeconds: null,
                Timestamp: DateTime.UtcNow), CancellationToken.None).ConfigureAwait(false);
            return false;
        }

        // Every answer other than Yes aborts, not only an explicit No.
        if (answer != ConfirmResult.Yes)
        {
            _logger.Information(
                "User declined to close '{ProcessName}' for package '{PackageId}' — aborting install",
                processCheck.ProcessName, request.PackageId);

            await _pipeServer.SendStatusAsync(new InstallStatusResponse(
                Type: PipeMessageTypes.InstallStatus,
                PackageId: request.PackageId,
                Status: InstallStatus.Failed,
                ExitCode: null,
                Message: $"User cancelled: {processCheck.ProcessName} is still running.",
                DurationSeconds: null,
                Timestamp: DateTime.UtcNow), ct).ConfigureAwait(false);
            return false;
        }

        await _pipeServer.SendStatusAsync(new InstallStatusResponse(
            Type: PipeMessageTypes.InstallStatus,
            PackageId: request.PackageId,
            Status: InstallStatus.Running,
            ExitCode: null,
            Message: $"Closing {processCheck.ProcessName}...",
            DurationSeconds: null,
            Timestamp: DateTime.UtcNow), ct).ConfigureAwait(false);

        // The user agreed — terminate any matching processes before the installer runs.
        var toKill = SafeGetProcessesByName(bareName);
        try
        {
            var killed = 0;
            foreach (var p in toKill)
            {
                try
                {
                    _logger.Information(
                        "Terminating process '{ProcessName}' (PID {Pid}) before installing '{PackageId}'",
                        bareName, p.Id, request.PackageId);
                    // entireProcessTree also ends child processes, which could otherwise keep the
                    // installer's files in use.
                    p.Kill(entireProcessTree: true);
                    // The return value is ignored, so killed counts every process whose Kill did
                    // not throw, whether or not it exited within 10 s.
                    p.WaitForExit(TimeSpan.FromSeconds(10));
                    killed++;
                }
                catch (Exception killEx)
                {
                    _logger.Warning(killEx,
                        "Failed to terminate process '{ProcessName}' (PID {Pid}) — continuing",
                        bareName, p.Id);
                }
            }

            _logger.Information(
                "Pre-install kill summary for package '{PackageId}': {Killed}/{Total} '{ProcessName}' processes terminated",
                request.PackageId, killed, toKill.Length, processCheck.ProcessName);
        }
        finally
        {
            // Disposed even if logging or a kill loop step throws.
            DisposeAll(toKill);
        }

        return true;
    }

    // GetProcessesByName throws if the underlying OS call fails; treat that as "no
    // processes found" so a transient permission failure doesn't block the install.
    private System.Diagnostics.Process[] SafeGetProcessesByName(string bareName)
    {
        try
        {
            return System.Diagnostics.Process.GetProcessesByName(bareName);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Process.GetProcessesByName('{Name}') threw — assuming none running", bareName);
            return Array.Empty<System.Diagnostics.Process>();
        }
    }

    private static void DisposeAll(System.Diagnostics.Process[] processes)
    {
        foreach (var p in processes)
        {
            // A failing Dispose is swallowed so the remaining handles are still released.
            try { p.Dispose(); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Ordinal, case-insensitive, and only one trailing ".exe" is removed: "app.exe.exe" becomes
    /// "app.exe", while "setup" is returned unchanged.
    /// </summary>
    private static string StripExeSuffix(string processName)
        => processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? processName[..^4]
            : processName;
}
