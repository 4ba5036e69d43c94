namespace WelvoRa.Shared.Security;

/// <summary>
/// Decides whether a script URL may be downloaded and run.
/// </summary>
public interface IScriptValidator
{
    /// <summary>Returns whether <paramref name="scriptUrl"/> is allowed, and why not when it isn't.</summary>
    (bool IsValid, string? ErrorMessage) Validate(string scriptUrl);
}
