namespace WelvoRa.Shared.Models;

/// <summary>Blockers to evaluate before any install runs.</summary>
public sealed record PackagePreInstall
{
    /// <summary>
    /// If a process with this name is running the service sends a
    /// <see cref="ConfirmRequest"/> so the kiosk
    /// can prompt the operator before continuing. Null = no check.
    /// </summary>
    public PackageProcessCheck? ProcessCheck { get; init; }
}
