namespace WelvoRa.Shared.Enums;

/// <summary>State of an install request as reported over the pipe.</summary>
public enum InstallStatus
{
    Accepted,
    Running,
    Succeeded,
    Failed,
    Busy
}
