namespace WelvoRa.Shared.Enums;

/// <summary>Privileges an install needs.</summary>
public enum RequiredPrivileges
{
    Admin,
    User
}
