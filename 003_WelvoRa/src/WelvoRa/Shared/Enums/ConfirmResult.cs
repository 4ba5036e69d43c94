namespace WelvoRa.Shared.Enums;

/// <summary>The user's answer to a <c>ConfirmRequest</c>.</summary>
public enum ConfirmResult
{
    Yes,
    No
}
