using WelvoRa.Shared.Models;

namespace WelvoRa.Shared.Pipes;

/// <summary>
/// The UI's connection to the service's named pipe.
/// </summary>
public interface IPipeClient
{
    /// <summary>Raised for status updates that are not the immediate reply to a request.</summary>
    event Action<InstallStatusResponse>? OnStatusUpdate;

    /// <summary>Raised when the service asks the user to confirm a step.</summary>
    event Func<ConfirmRequest, Task<ConfirmResponse>>? OnConfirmRequest;

    /// <summary>Raised when the service pushes detection results.</summary>
    event Action<DetectionResults>? OnDetectionResults;

    bool IsConnected { get; }

    Task<bool> ConnectAsync(CancellationToken cancellationToken);

    Task<InstallStatusResponse> SendInstallRequestAsync(InstallRequest request, CancellationToken cancellationToken);

    Task SendDetectionRequestAsync(DetectionRequest request, CancellationToken cancellationToken);

    Task DisconnectAsync();
}
