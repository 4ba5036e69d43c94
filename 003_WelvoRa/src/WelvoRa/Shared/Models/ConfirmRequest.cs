namespace WelvoRa.Shared.Models;

/// <summary>
/// Question the service asks the user before an install step; answered by a
/// <see cref="ConfirmResponse"/> with the same Id.
/// </summary>
public record ConfirmRequest(
    string Type,
    string Id,
    string PackageId,
    string Title,
    string Message,
    DateTime Timestamp
);
