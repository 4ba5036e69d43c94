using Serilog;
using WelvoRa.Shared.Detection;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;

namespace WelvoRa.UI.Detection;

/// <summary>
/// Runs the user-scope detection pass on the interactive user's side of
/// the kiosk.
///
/// Pure wrapper around the shared <see cref="DetectionRunner"/>:
/// calls <see cref="DetectionRunner.ProbeAsync(IReadOnlyList{SoftwarePackage}, DetectionScope, CancellationToken)"/>
/// with <see cref="DetectionScope.User"/>.
///
/// Cancellation is passed on to the caller. Any other error is logged
/// and turned into an empty result set instead of being propagated.
/// </summary>
public sealed class UiDetectionRunner
{
	private readonly DetectionRunner _runner;
	private readonly ILogger _logger;

	public UiDetectionRunner(DetectionRunner runner, ILogger logger)
	{
		_runner = runner;
		// Tags every log entry from this runner with its type as source context.
		_logger = logger.ForContext<UiDetectionRunner>();
	}

	public async Task<IReadOnlyList<DetectionResult>> ProbeUserScopeAsync(
		IReadOnlyList<SoftwarePackage> packages, CancellationToken cancellationToken)
	{
		try
		{
			return await _runner
				.ProbeAsync(packages, DetectionScope.User, cancellationToken)
				.ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// Rethrown so cancellation reaches the caller; without this clause the general catch
			// below would swallow it and return an empty set.
			throw;
		}
		catch (Exception ex)
		{
			_logger.Error(ex, "User-scope detection cycle threw — returning empty result set");
			// An empty set means a failed pass looks the same to callers as a pass that found
			// nothing, so callers must not treat it as proof that nothing is present.
			return Array.Empty<DetectionResult>();
		}
	}
}
