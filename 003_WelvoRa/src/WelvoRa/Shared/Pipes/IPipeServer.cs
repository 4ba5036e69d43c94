using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;

namespace WelvoRa.Shared.Pipes;

/// <summary>
/// The service's side of the kiosk pipe: serves every connected UI, hands requests to the
/// handlers and broadcasts status, detection results and confirmation prompts.
/// </summary>
public interface IPipeServer
{
    /// <summary>
    /// Handles an install or winget upgrade request; the result's Immediate response is written
    /// to the requesting client before AfterResponseAsync runs.
    /// </summary>
    event Func<InstallRequest, Task<InstallRequestResult>>? OnInstallRequest;

    /// <summary>Handles a detection request from a client.</summary>
    event Func<DetectionRequest, Task>? OnDetectionRequest;

    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);

    Task SendStatusAsync(InstallStatusResponse status, CancellationToken cancellationToken);

    Task SendDetectionResultsAsync(DetectionResults results, CancellationToken cancellationToken);

    /// <summary>
    /// Asks the connected clients to confirm; the first ConfirmResponse with the request's Id
    /// answers. Throws when no client is connected.
    /// </summary>
    Task<ConfirmResult> RequestConfirmAsync(ConfirmRequest request, CancellationToken cancellationToken);
}
