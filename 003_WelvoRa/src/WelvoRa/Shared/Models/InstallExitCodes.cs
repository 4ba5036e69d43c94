/*
 * Lists installer exit codes for each outcome, defaulting to 0, 3010 and 1638 respectively.
 */
namespace WelvoRa.Shared.Models;

public sealed record InstallExitCodes
{
    public IReadOnlyList<int> Success { get; init; } = [0];
    public IReadOnlyList<int> RebootRequired { get; init; } = [3010];
    public IReadOnlyList<int> AlreadyInstalled { get; init; } = [1638];
}
