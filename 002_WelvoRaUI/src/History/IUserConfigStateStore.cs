namespace WelvoRa.UI.History;

/// <summary>
/// Persistence layer for user-configuration state. Mirrors
/// <see cref="IInstallHistoryStore"/> in shape.
/// </summary>
public interface IUserConfigStateStore
{
	Task InitializeAsync(CancellationToken cancellationToken);

	/// <summary>
	/// Insert or update a (sid, package_id) row, so each run replaces the
	/// previous state for that package.
	/// </summary>
	Task UpsertAsync(UserConfigState state, CancellationToken cancellationToken);

	/// <summary>
	/// Returns the state row per package id for the requested user.
	/// </summary>
	Task<IReadOnlyDictionary<string, UserConfigState>> GetForUserAsync(string sid, CancellationToken cancellationToken);
}

/// <summary>
/// Outcome of a user-configuration run.
/// </summary>
public enum UserConfigStatus
{
	/// <summary>
	/// Explicit values, so keep them fixed if states are persisted as numbers.
	/// </summary>
	Applied = 0,
	Failed = 1,
}
