namespace WelvoRa.Shared.Enums;

/// <summary>
/// Scope a package's detection declares. No member is 0, so an unset scope matches nothing.
/// </summary>
public enum DetectionScopeMode
{
    Machine = 1,
    User = 2,
    Both = 3
}
