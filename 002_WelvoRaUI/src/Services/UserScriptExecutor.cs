using Serilog;
using WelvoRa.Shared.Logging;
using WelvoRa.Shared.Models;
using WelvoRa.Shared.Scripts;
using WelvoRa.Shared.Security;

namespace WelvoRa.UI.Services;

/// <summary>Outcome of a user-config script run.</summary>
public sealed record UserScriptResult(bool Success, int? ExitCode, string Message, string? Output, string? LogPath);

/// <summary>
/// Runs a package's user-config script in the UI process, as the signed-in user, judging the
/// exit code by the package's own exit-code lists (the defaults when it has none).
/// </summary>
public sealed class UserScriptExecutor : IUserScriptExecutor
{
	private readonly IScriptValidator _validator;
	private readonly IHttpClientFactory _httpClientFactory;
	private readonly InstallLogWriter _logWriter;
	private readonly ILogger _logger;
	private int _busy;

	public UserScriptExecutor(IScriptValidator validator, IHttpClientFactory httpClientFactory, InstallLogWriter logWriter, ILogger logger)
	{
		_validator = validator;
		_httpClientFactory = httpClientFactory;
		_logWriter = logWriter;
		_logger = logger.ForContext<UserScriptExecutor>();
	}

	public bool IsBusy => Volatile.Read(ref _busy) == 1;

	public async Task<UserScriptResult> RunAsync(string packageId, PackageInstall userConfig, CancellationToken cancellationToken)
	{
		var (isValid, error) = _validator.Validate(userConfig.Source);
		if (!isValid)
			return new UserScriptResult(false, null, error!, null, null);

		Interlocked.Exchange(ref _busy, 1);
		try
		{
			var run = await PowerShellScriptRunner.RunAsync(
				_httpClientFactory.CreateClient(), userConfig.Source,
				TimeSpan.FromMinutes(userConfig.TimeoutMinutes), _logger, cancellationToken).ConfigureAwait(false);
			var (success, message) = run.Judge(userConfig.ExitCodes ?? new InstallExitCodes());

			var header = string.Join(Environment.NewLine,
				$"User config:  {packageId}",
				$"Script:       {userConfig.Source}",
				$"User:         {Environment.UserName} on {Environment.MachineName}",
				$"Result:       {message}");
			var logPath = _logWriter.Write(packageId, Environment.UserName, header, run.Output);
			return new UserScriptResult(success, run.ExitCode, message, InstallLog.Cap(run.Output, logPath ?? string.Empty), logPath);
		}
		finally
		{
			Interlocked.Exchange(ref _busy, 0);
		}
	}
}
