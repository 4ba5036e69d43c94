namespace WelvoRa.Shared.Enums;

/// <summary>What kind of software a catalog entry delivers.</summary>
public enum PackageKind
{
    App,
    Driver
}
