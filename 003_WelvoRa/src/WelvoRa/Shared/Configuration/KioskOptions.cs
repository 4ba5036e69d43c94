namespace WelvoRa.Shared.Configuration;

/// <summary>
/// The "Kiosk" section of appsettings.json, shared by the service and the UI.
/// </summary>
public sealed class KioskOptions
{
    /// <summary>Name of the named pipe between the UI and the service.</summary>
    public string PipeName { get; set; } = string.Empty;

    /// <summary>HTTPS prefix that every script URL must start with.</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>URL of the package catalog JSON.</summary>
    public string PackagesUrl { get; set; } = string.Empty;

    /// <summary>URL of the customer logo shown in the UI header.</summary>
    public string? LogoUrl { get; set; }

    /// <summary>Telemetry endpoint; telemetry stays off when unset.</summary>
    public string? TelemetryUrl { get; set; }

    /// <summary>Value of the X-Kiosk-Token header on telemetry posts.</summary>
    public string? TelemetryToken { get; set; }

    /// <summary>Minutes between telemetry heartbeats.</summary>
    public int HeartbeatIntervalMinutes { get; set; } = 60;

    /// <summary>Customer name reported in telemetry and the startup banner.</summary>
    public string? Customer { get; set; }

    /// <summary>Timeout of one install script, in minutes.</summary>
    public int ScriptTimeoutMinutes { get; set; } = 30;

    /// <summary>Poll interval reported in telemetry and the startup banner.</summary>
    public int PollIntervalMinutes { get; set; } = 60;

    /// <summary>Minutes between detection cycles; 0 turns detection off.</summary>
    public int DetectionIntervalMinutes { get; set; } = 60;

    /// <summary>Shows the UI's winget inventory tab.</summary>
    public bool WinGetSupport { get; set; }
}
