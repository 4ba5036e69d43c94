namespace WelvoRa.Shared.Enums;

/// <summary>Detection method; selects the probe that handles the detection.</summary>
public enum DetectionKind
{
    Registry,
    File,
    Winget,
    Script,
    ProductCode,
    Wmi
}
