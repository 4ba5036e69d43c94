namespace WelvoRa.UI.History;

/// <summary>
/// Per-(package, user) state for user-configuration runs. One row per
/// package+user pair; each run replaces the previous state via UPSERT.
/// </summary>
public sealed record UserConfigState(
	string Sid,
	string PackageId,
	UserConfigStatus Status,
	int? ExitCode,
	DateTime AppliedAtUtc,
	string? Output = null,
	string? LogPath = null);
