using WelvoRa.Shared.Models;

namespace WelvoRa.Shared.Pipes;

/// <summary>
/// Pairs the service's immediate install status response with an optional
/// follow-up callback.
/// </summary>
public sealed record InstallRequestResult(
    InstallStatusResponse Immediate,
    Func<CancellationToken, Task>? AfterResponseAsync = null);
