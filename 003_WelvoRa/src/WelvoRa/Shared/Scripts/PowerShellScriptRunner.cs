using System.Diagnostics;
using System.Text;
using Serilog;
using WelvoRa.Shared.Models;

namespace WelvoRa.Shared.Scripts;

/// <summary>
/// Outcome of one script run: the exit code (null when the run timed out), stdout and stderr
/// as one transcript, and how long it took.
/// </summary>
public sealed record ScriptRunResult(int? ExitCode, string Output, bool TimedOut, TimeSpan Duration)
{
    /// <summary>
    /// Judges the run by <paramref name="codes"/>: an exit code in its Success, RebootRequired or
    /// AlreadyInstalled list is a success. The message names the list, or the timeout.
    /// </summary>
    public (bool Success, string Message) Judge(InstallExitCodes codes)
    {
        if (ExitCode is not { } code)
            return (false, $"Script timed out after {Duration.TotalSeconds:N0}s.");

        var matched = codes.Success.Contains(code) ? nameof(InstallExitCodes.Success)
            : codes.RebootRequired.Contains(code) ? nameof(InstallExitCodes.RebootRequired)
            : codes.AlreadyInstalled.Contains(code) ? nameof(InstallExitCodes.AlreadyInstalled)
            : null;
        return matched is null
            ? (false, $"Exit code {code} is not a success code.")
            : (true, $"Exit code {code} ({matched}).");
    }
}

/// <summary>
/// Runs a PowerShell script from its URL, for install, user-config and detection scripts alike:
/// downloads it to a temporary .ps1, runs powershell.exe (Windows) or pwsh (elsewhere), captures
/// stdout and stderr, kills the process tree past the timeout and deletes the temporary file.
/// </summary>
public static class PowerShellScriptRunner
{
    public static async Task<ScriptRunResult> RunAsync(
        HttpClient http, string scriptUrl, TimeSpan timeout, ILogger logger, CancellationToken cancellationToken)
    {
        var script = await http.GetStringAsync(scriptUrl, cancellationToken).ConfigureAwait(false);
        var path = Path.Combine(Path.GetTempPath(), $"welvora-{Guid.NewGuid():N}.ps1");
        await File.WriteAllTextAsync(path, script, cancellationToken).ConfigureAwait(false);

        var output = new StringBuilder();
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var startInfo = new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", path })
                startInfo.ArgumentList.Add(arg);

            using var process = new Process { StartInfo = startInfo };
            DataReceivedEventHandler append = (_, e) =>
            {
                if (e.Data is null) return;
                lock (output) output.AppendLine(e.Data);
            };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            logger.Information("Running script {ScriptUrl} (PID {Pid}, timeout {Timeout})", scriptUrl, process.Id, timeout);

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                process.Kill(entireProcessTree: true);
                cancellationToken.ThrowIfCancellationRequested();
                logger.Warning("Script {ScriptUrl} timed out after {Timeout}; process tree killed", scriptUrl, timeout);
                lock (output) return new ScriptRunResult(null, output.ToString(), true, stopwatch.Elapsed);
            }

            // The parameterless wait also drains the asynchronous output readers.
            process.WaitForExit();
            logger.Information("Script {ScriptUrl} exited with {ExitCode} after {Elapsed}", scriptUrl, process.ExitCode, stopwatch.Elapsed);
            lock (output) return new ScriptRunResult(process.ExitCode, output.ToString(), false, stopwatch.Elapsed);
        }
        finally
        {
            try { File.Delete(path); }
            catch (IOException ex) { logger.Warning(ex, "Could not delete temporary script {Path}", path); }
        }
    }
}
