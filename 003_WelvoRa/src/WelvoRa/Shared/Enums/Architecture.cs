namespace WelvoRa.Shared.Enums;

/// <summary>Target CPU architecture of a package.</summary>
public enum Architecture
{
    X64,
    X86,
    Arm64
}
