/*
 * Immutable reply carrying a confirmation result for an identified item, with its timestamp.
 */
using WelvoRa.Shared.Enums;

namespace WelvoRa.Shared.Models;

public record ConfirmResponse(
    string Type,
    string Id,
    ConfirmResult Result,
    DateTime Timestamp
);
