namespace WelvoRa.Shared.Enums;

/// <summary>How a detected value is compared with the detection's expected value.</summary>
public enum DetectionOp
{
    Exists,
    Equals,
    VersionGreaterOrEqual
}
