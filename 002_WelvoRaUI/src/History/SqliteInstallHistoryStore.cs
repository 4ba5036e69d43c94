/*
 * Persists install results in a SQLite file and reads them back for display. InitializeAsync has
 * to run first: it creates the directory, switches the journal to WAL, creates the table and
 * index, and appends the output and log_path columns when they are missing. RecordAsync inserts
 * one row and then trims the table to the newest rows by id, and a semaphore serializes this pair
 * within one instance. The two query methods open their own connection per call and map each row
 * through ReadEntry, which parses the enum names and round-trip timestamps that RecordAsync
 * writes.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Serilog;
using WelvoRa.Shared.Enums;

namespace WelvoRa.UI.History;

/// <summary>
/// SQLite-backed install history.  Lives at <c>C:\ProgramData\WelvoRa\history.db</c>
/// (the directory can be passed in), and uses WAL so concurrent readers + a single writer
/// don't stall each other.  Per-row writes don't rewrite a growing file, the rolling cap is
/// a single <c>DELETE</c>, and "latest install for package X" is a single query.
/// </summary>
public sealed class SqliteInstallHistoryStore : IInstallHistoryStore
{
    // Keep a generous rolling tail so the user can review weeks of cycles; the
    // table is tiny either way (a few hundred bytes per row).
    private const int RetentionRowLimit = 200;

    /// <summary>
    /// Used only when the constructor receives a null directory.
    /// </summary>
    private const string DefaultDbDirectory = @"C:\ProgramData\WelvoRa";
    private const string DefaultDbFile = "history.db";

    /// <summary>
    /// Built once in the constructor; every method opens and disposes its own connection from it
    /// rather than holding one open.
    /// </summary>
    private readonly string _connectionString;
    private readonly string _dbPath;
    private readonly ILogger _logger;

    // Single writer means we don't need cross-process locking; SQLite WAL handles the rest.
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    /// <summary>
    /// Only computes the path and connection string; nothing touches the disk until InitializeAsync
    /// runs.
    /// </summary>
    public SqliteInstallHistoryStore(ILogger logger, string? dbDirectory = null)
    {
        _logger = logger.ForContext<SqliteInstallHistoryStore>();
        var directory = dbDirectory ?? DefaultDbDirectory;
        _dbPath = Path.Combine(directory, DefaultDbFile);

        // ReadWriteCreate lets the first open create the database file; Shared lets connections in
        // this process share one page cache.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };
        _connectionString = builder.ToString();
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // CreateDirectory does nothing when the directory already exists; the file itself is
        // created by the open below.
        Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        // WAL = concurrent readers + atomic writes.
        await ExecuteNonQueryAsync(conn, "PRAGMA journal_mode = WAL;", cancellationToken).ConfigureAwait(false);

        // IF NOT EXISTS makes repeated initialization harmless, and an existing table is left as
        // it is; output and log_path are not part of this statement and come from
        // EnsureColumnAsync below.
        await ExecuteNonQueryAsync(conn, """
            CREATE TABLE IF NOT EXISTS install_history (
                id                INTEGER PRIMARY KEY AUTOINCREMENT,
                package_id        TEXT    NOT NULL,
                publisher         TEXT    NOT NULL,
                product           TEXT    NOT NULL,
                version           TEXT    NOT NULL,
                package_kind      TEXT    NOT NULL,
                status            TEXT    NOT NULL,
                exit_code         INTEGER,
                error_message     TEXT,
                requested_by      TEXT    NOT NULL,
                machine_name      TEXT    NOT NULL,
                duration_seconds  REAL    NOT NULL,
                timestamp_utc     TEXT    NOT NULL
            );
            """, cancellationToken).ConfigureAwait(false);

        // Orders each package's rows by timestamp text, newest first.
        await ExecuteNonQueryAsync(conn, """
            CREATE INDEX IF NOT EXISTS ix_history_pkg_time
                ON install_history (package_id, timestamp_utc DESC);
            """, cancellationToken).ConfigureAwait(false);

        // Needs the table to exist, so it runs after CREATE TABLE; existing rows get NULL in the
        // appended columns.
        await EnsureColumnAsync(conn, "install_history", "output", "TEXT", cancellationToken).ConfigureAwait(false);
        await EnsureColumnAsync(conn, "install_history", "log_path", "TEXT", cancellationToken).ConfigureAwait(false);

        _logger.Information("Install-history store ready at {DbPath}", _dbPath);
    }

    public async Task RecordAsync(InstallHistoryEntry entry, CancellationToken cancellationToken)
    {
        // Keeps the insert and its trim together for callers of this instance; another instance
        // has its own semaphore.
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
                    INSERT INTO install_history
                        (package_id, publisher, product, version, package_kind, status,
                         exit_code, error_message, requested_by, machine_name,
                         duration_seconds, timestamp_utc, output, log_path)
                    VALUES
                        ($packageId, $publisher, $product, $version, $packageKind, $status,
                         $exitCode, $errorMessage, $requestedBy, $machineName,
                         $durationSeconds, $timestampUtc, $output, $logPath);
                    """;
                cmd.Parameters.AddWithValue("$packageId", entry.PackageId);
                cmd.Parameters.AddWithValue("$publisher", entry.Publisher);
                cmd.Parameters.AddWithValue("$product", entry.Product);
                cmd.Parameters.AddWithValue("$version", entry.Version);
                // Enums are stored by name, so ReadEntry's Enum.Parse needs the same member names;
                // renaming a member leaves older rows unreadable.
                cmd.Parameters.AddWithValue("$packageKind", entry.Kind.ToString());
                cmd.Parameters.AddWithValue("$status", entry.Status.ToString());
                // Casting to object lets a null coalesce to DBNull.Value, which is written as SQL
                // NULL.
                cmd.Parameters.AddWithValue("$exitCode", (object?)entry.ExitCode ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$errorMessage", (object?)entry.ErrorMessage ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$requestedBy", entry.RequestedBy);
                cmd.Parameters.AddWithValue("$machineName", entry.MachineName);
                cmd.Parameters.AddWithValue("$durationSeconds", entry.DurationSeconds);
                // UTC in the "O" format always has the same width and ends in Z, so text order in
                // the column matches time order.
                cmd.Parameters.AddWithValue("$timestampUtc", entry.TimestampUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("$output", (object?)entry.Output ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$logPath", (object?)entry.LogPath ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // Keeps the RetentionRowLimit highest ids: after the 201st insert, the row with the
            // lowest id is deleted. AUTOINCREMENT ids only grow, so id order is insertion order.
            // The interpolated value is the constant, not caller data.
            await ExecuteNonQueryAsync(conn, $"""
                DELETE FROM install_history
                WHERE id NOT IN (
                    SELECT id FROM install_history ORDER BY id DESC LIMIT {RetentionRowLimit}
                );
                """, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a failed or cancelled write does not block later writers.
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Returns the most recent <see cref="InstallHistoryEntry"/> for each known package id.
    /// Packages with no history are simply absent from the map.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, InstallHistoryEntry>> GetLatestByPackageAsync(CancellationToken cancellationToken)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        // The subquery picks the highest id per package_id, which is the most recently inserted
        // row rather than the largest timestamp_utc; joining on it brings back that full row.
        cmd.CommandText = """
            SELECT h.*
            FROM install_history h
            JOIN (
                SELECT package_id, MAX(id) AS max_id
                FROM install_history
                GROUP BY package_id
            ) latest
            ON h.id = latest.max_id;
            """;

        // GROUP BY compares package ids exactly, so ids that differ only in case come back as
        // separate rows, and whichever is read last replaces the other in this map.
        var result = new Dictionary<string, InstallHistoryEntry>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var entry = ReadEntry(reader);
            result[entry.PackageId] = entry;
        }

        return result;
    }

    /// <summary>
    /// Newest rows first by id; limit is bound as a parameter, and SQLite treats a negative limit
    /// as no limit.
    /// </summary>
    public async Task<IReadOnlyList<InstallHistoryEntry>> GetAllAsync(int limit, CancellationToken cancellationToken)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM install_history ORDER BY id DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$limit", limit);

        var results = new List<InstallHistoryEntry>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            results.Add(ReadEntry(reader));
        }

        return results;
    }

    /// <summary>
    /// Columns are looked up by name, so the order of SELECT * columns, which grows as columns are
    /// appended, does not matter. An unknown enum name makes Enum.Parse throw, which fails the
    /// whole query.
    /// </summary>
    private static InstallHistoryEntry ReadEntry(SqliteDataReader reader)
    {
        long? id = reader.GetInt64(reader.GetOrdinal("id"));
        var packageId = reader.GetString(reader.GetOrdinal("package_id"));
        var publisher = reader.GetString(reader.GetOrdinal("publisher"));
        var product = reader.GetString(reader.GetOrdinal("product"));
        var version = reader.GetString(reader.GetOrdinal("version"));
        var kind = Enum.Parse<PackageKind>(reader.GetString(reader.GetOrdinal("package_kind")));
        var status = Enum.Parse<InstallStatus>(reader.GetString(reader.GetOrdinal("status")));
        int? exitCode = reader.IsDBNull(reader.GetOrdinal("exit_code"))
            ? null
            : reader.GetInt32(reader.GetOrdinal("exit_code"));
        var errorMessage = reader.IsDBNull(reader.GetOrdinal("error_message"))
            ? null
            : reader.GetString(reader.GetOrdinal("error_message"));
        var requestedBy = reader.GetString(reader.GetOrdinal("requested_by"));
        var machineName = reader.GetString(reader.GetOrdinal("machine_name"));
        var durationSeconds = reader.GetDouble(reader.GetOrdinal("duration_seconds"));
        // RoundtripKind keeps the trailing Z, so the value comes back with DateTimeKind.Utc.
        var timestampUtc = DateTime.Parse(
            reader.GetString(reader.GetOrdinal("timestamp_utc")),
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind);

        // Rows written before this column existed hold NULL here.
        string? output = reader.IsDBNull(reader.GetOrdinal("output"))
            ? null
            : reader.GetString(reader.GetOrdinal("output"));

        string? logPath = reader.IsDBNull(reader.GetOrdinal("log_path"))
            ? null
            : reader.GetString(reader.GetOrdinal("log_path"));

        return new InstallHistoryEntry(
            id, packageId, publisher, product, version, kind,
            status, exitCode, errorMessage, requestedBy, machineName,
            durationSeconds, timestampUtc, output, logPath);
    }

    private static async Task EnsureColumnAsync(SqliteConnection conn, string table, string column, string type, CancellationToken cancellationToken)
    {
        bool exists;
        await using (var check = conn.CreateCommand())
        {
            check.CommandText =
                $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = $col;";
            check.Parameters.AddWithValue("$col", column);
            exists = Convert.ToInt64(await check.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) > 0;
        }

        if (!exists)
        {
            await ExecuteNonQueryAsync(conn, $"ALTER TABLE {table} ADD COLUMN {column} {type};", cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs one statement on the caller's already open connection; the command is disposed, the
    /// connection is not.
    /// </summary>
    private static async Task ExecuteNonQueryAsync(SqliteConnection conn, string sql, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
