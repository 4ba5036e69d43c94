namespace WelvoRa.UI.History;

/// <summary>
/// Lets the user-mode worker record entries in the install history and
/// read them back.
/// </summary>
public interface IInstallHistoryStore
{
	/// <summary>
	/// Expected to run before any record or read call.
	/// </summary>
	Task InitializeAsync(CancellationToken cancellationToken);
	/// <summary>
	/// Appends an event; earlier entries for the same package stay in the log.
	/// </summary>
	Task RecordAsync(InstallHistoryEntry entry, CancellationToken cancellationToken);

	/// <summary>
	/// Returns the most recent event per package.
	/// </summary>
	Task<IReadOnlyDictionary<string, InstallHistoryEntry>> GetLatestByPackageAsync(CancellationToken cancellationToken);

	/// <summary>
	/// Returns up to <paramref name="limit"/> history entries — the full
	/// event log, not just the latest per-package row that
	/// <see cref="GetLatestByPackageAsync"/> returns.
	/// </summary>
	Task<IReadOnlyList<InstallHistoryEntry>> GetAllAsync(int limit, CancellationToken cancellationToken);
}
