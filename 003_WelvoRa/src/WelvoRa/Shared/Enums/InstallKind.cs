namespace WelvoRa.Shared.Enums;

/// <summary>Install method of a package part.</summary>
public enum InstallKind
{
    Winget,
    Msi,
    Exe,
    Script,
    Cab
}
