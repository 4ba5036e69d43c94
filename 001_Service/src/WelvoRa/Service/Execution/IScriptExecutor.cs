using WelvoRa.Shared.Models;

namespace WelvoRa.Service.Execution;

/// <summary>
/// Runs a package's install script for an accepted install request.
/// </summary>
public interface IScriptExecutor
{
    /// <summary>True while a script runs.</summary>
    bool IsBusy { get; }

    /// <summary>Runs the request's script and returns its terminal status.</summary>
    Task<InstallStatusResponse> ExecuteAsync(InstallRequest request, CancellationToken cancellationToken);
}
