namespace WelvoRa.Shared.Enums;

/// <summary>The scope a detection pass runs in: the service probes Machine, the UI probes User.</summary>
public enum DetectionScope
{
    Machine,
    User
}
