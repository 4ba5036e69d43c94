/*
 * Immutable request to install a named package from a script URL, with optional pre-install data.
 */
namespace WelvoRa.Shared.Models;

public record InstallRequest(
    string Type,
    string PackageId,
    string PackageName,
    string ScriptUrl,
    string RequestedBy,
    string MachineName,
    DateTime Timestamp,
    PackagePreInstall? PreInstall = null
);
