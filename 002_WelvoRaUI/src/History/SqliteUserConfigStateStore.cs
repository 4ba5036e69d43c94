/*
 * Stores one result row per user SID and package in a per-user SQLite file, overwriting that row
 * on each upsert. Every public method except the constructor runs EnsureSchemaAsync on its own
 * connection, so the table and the appended columns exist before any read or write, while
 * InitializeAsync additionally creates the directory. UpsertAsync is serialized per instance by a
 * semaphore; GetForUserAsync returns one user's rows keyed by package id and skips rows whose
 * status no longer parses.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Serilog;

namespace WelvoRa.UI.History;

/// <summary>
/// SQLite-backed store for per-user configuration-package results.  Lives at
/// <c>%LOCALAPPDATA%\WelvoRa\user-config.db</c> (the directory can be passed in)
/// and keeps one row per user SID and package in the <c>user_config_state</c> table.
/// </summary>
public sealed class SqliteUserConfigStateStore : IUserConfigStateStore
{
    private const string DefaultDbFile = "user-config.db";

    private readonly string _connectionString;
    private readonly string _dbPath;
    private readonly ILogger _logger;
    /// <summary>
    /// Serializes upserts from this instance only.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public SqliteUserConfigStateStore(ILogger logger, string? dbDirectory = null)
    {
        _logger = logger.ForContext<SqliteUserConfigStateStore>();
        // By default the file lives under the local application data folder of the account running
        // the process, so each user gets a separate database.
        var directory = dbDirectory
            ?? System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelvoRa");
        _dbPath = Path.Combine(directory, DefaultDbFile);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };
        _connectionString = builder.ToString();
    }

    /// <summary>
    /// The only method that creates the directory, so it should run before the others.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);

        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

        await EnsureSchemaAsync(conn, cancellationToken).ConfigureAwait(false);

        _logger.Information("User-config-state store ready at {DbPath}", _dbPath);
    }

    public async Task UpsertAsync(UserConfigState state, CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var conn = new SqliteConnection(_connectionString);
            await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
            // Repeats the schema steps on every write; CREATE IF NOT EXISTS and the column checks
            // make this a few extra statements per call.
            await EnsureSchemaAsync(conn, cancellationToken).ConfigureAwait(false);

            await using var cmd = conn.CreateCommand();
            // The composite key makes a second upsert for the same sid and package replace status,
            // exit code, time, output and log path in that row, so the table never holds more than
            // one row per pair.
            cmd.CommandText = """
                INSERT INTO user_config_state (sid, package_id, status, exit_code, applied_at_utc, output, log_path)
                VALUES ($sid, $packageId, $status, $exitCode, $appliedAtUtc, $output, $logPath)
                ON CONFLICT(sid, package_id) DO UPDATE SET
                    status         = excluded.status,
                    exit_code      = excluded.exit_code,
                    applied_at_utc = excluded.applied_at_utc,
                    output         = excluded.output,
                    log_path       = excluded.log_path;
                """;
            cmd.Parameters.AddWithValue("$sid", state.Sid);
            cmd.Parameters.AddWithValue("$packageId", state.PackageId);
            cmd.Parameters.AddWithValue("$status", state.Status.ToString());
            cmd.Parameters.AddWithValue("$exitCode", (object?)state.ExitCode ?? DBNull.Value);
            // Stored as UTC round-trip text, which the reader parses back with RoundtripKind.
            cmd.Parameters.AddWithValue("$appliedAtUtc",
                state.AppliedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$output", (object?)state.Output ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$logPath", (object?)state.LogPath ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<IReadOnlyDictionary<string, UserConfigState>> GetForUserAsync(
        string sid,
        CancellationToken cancellationToken)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        await EnsureSchemaAsync(conn, cancellationToken).ConfigureAwait(false);

        await using var cmd = conn.CreateCommand();
        // An explicit column list, read by name below.
        cmd.CommandText = "SELECT sid, package_id, status, exit_code, applied_at_utc, output, log_path FROM user_config_state WHERE sid = $sid;";
        cmd.Parameters.AddWithValue("$sid", sid);

        // The SQL match on sid is exact, but keys here ignore case, so package ids differing only
        // in case collapse, the last row read winning.
        var result = new Dictionary<string, UserConfigState>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var rawStatus = reader.GetString(reader.GetOrdinal("status"));
            // Skip the row if the status value is unrecognised (forward-compat or future values).
            if (!Enum.TryParse<UserConfigStatus>(rawStatus, out var status))
            {
                _logger.Warning(
                    "Skipping user_config_state row with unknown status '{Status}' for package {PackageId}",
                    rawStatus,
                    reader.GetString(reader.GetOrdinal("package_id")));
                continue;
            }

            var entry = new UserConfigState(
                Sid: reader.GetString(reader.GetOrdinal("sid")),
                PackageId: reader.GetString(reader.GetOrdinal("package_id")),
                Status: status,
                ExitCode: reader.IsDBNull(reader.GetOrdinal("exit_code"))
                    ? null
                    : reader.GetInt32(reader.GetOrdinal("exit_code")),
                AppliedAtUtc: DateTime.Parse(
                    reader.GetString(reader.GetOrdinal("applied_at_utc")),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind),
                Output: reader.IsDBNull(reader.GetOrdinal("output"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("output")),
                LogPath: reader.IsDBNull(reader.GetOrdinal("log_path"))
                    ? null
                    : reader.GetString(reader.GetOrdinal("log_path")));

            result[entry.PackageId] = entry;
        }

        return result;
    }

    // ------------------------------------------------------------------
    // Schema helpers
    // ------------------------------------------------------------------

    private static async Task EnsureSchemaAsync(SqliteConnection conn, CancellationToken cancellationToken)
    {
        await ExecuteNonQueryAsync(conn, "PRAGMA journal_mode = WAL;", cancellationToken).ConfigureAwait(false);

        // Composite primary key (sid + package_id) — one row per user and package.
        await ExecuteNonQueryAsync(conn, """
            CREATE TABLE IF NOT EXISTS user_config_state (
                sid             TEXT    NOT NULL,
                package_id      TEXT    NOT NULL,
                status          TEXT    NOT NULL,
                exit_code       INTEGER,
                applied_at_utc  TEXT    NOT NULL,
                PRIMARY KEY (sid, package_id)
            );
            """, cancellationToken).ConfigureAwait(false);

        // Secondary index for per-SID lookups.
        await ExecuteNonQueryAsync(conn, """
            CREATE INDEX IF NOT EXISTS ix_ucs_sid ON user_config_state (sid);
            """, cancellationToken).ConfigureAwait(false);

        // Appended for databases created before these columns existed; old rows read back as NULL.
        await EnsureColumnAsync(conn, "user_config_state", "output", "TEXT", cancellationToken).ConfigureAwait(false);
        await EnsureColumnAsync(conn, "user_config_state", "log_path", "TEXT", cancellationToken).ConfigureAwait(false);
    }

    private static async Task ExecuteNonQueryAsync(SqliteConnection conn, string sql, CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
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
}
