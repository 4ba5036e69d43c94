/*
 * Contract for running a package's user-configuration step, with a busy flag.
 */
using WelvoRa.Shared.Models;

namespace WelvoRa.UI.Services;

public interface IUserScriptExecutor
{
	Task<UserScriptResult> RunAsync(string packageId, PackageInstall userConfig, CancellationToken cancellationToken);
	bool IsBusy { get; }
}
