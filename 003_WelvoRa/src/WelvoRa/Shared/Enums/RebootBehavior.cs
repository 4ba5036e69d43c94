namespace WelvoRa.Shared.Enums;

/// <summary>Whether the kiosk reboots before, after, or never around an install.</summary>
public enum RebootBehavior
{
    Optional,
    Before,
    After,
    Never
}
