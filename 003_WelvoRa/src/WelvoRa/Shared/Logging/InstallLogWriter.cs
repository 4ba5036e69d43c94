using System.Text;
using Serilog;

namespace WelvoRa.Shared.Logging;

/// <summary>
/// Dumps each install or uninstall transcript to its own permanent log file in a subfolder
/// of the kiosk log directory, rather than relying on the daily rolling log file (where a
/// bulky transcript would be buried). Pruned to the same 90-day retention as the main logs.
/// </summary>
public sealed class InstallLogWriter
{
    /// <summary>
    /// Public so other code can find the folder these files land in under the log root.
    /// </summary>
    public const string InstallsSubfolder = "installs";
    private const int RetentionDays = 90;
    /// <summary>
    /// Same root that SerilogSetup uses, so transcripts sit beside the rolling logs.
    /// </summary>
    private const string DefaultLogRoot = @"C:\ProgramData\WelvoRa\logs";

    private readonly string _installsDir;
    private readonly ILogger _logger;

    public InstallLogWriter(ILogger logger, string? logRoot = null)
    {
        _logger = logger.ForContext<InstallLogWriter>();
        // A null logRoot falls back to the default; an empty string is combined as given.
        _installsDir = Path.Combine(logRoot ?? DefaultLogRoot, InstallsSubfolder);
    }

    /// <summary>
    /// Writes the full unfiltered output (and a context header) to its own file named after
    /// the package, timestamp, and user. Returns the written path, or null if logging failed
    /// (never throws — callers must not depend on this succeeding).
    /// </summary>
    public string? Write(string packageId, string? user, string header, string fullOutput)
    {
        try
        {
            Directory.CreateDirectory(_installsDir);

            // Seconds resolution: two writes for the same package and user in one second produce
            // the same name, and the second overwrites the first.
            var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            // With no user the suffix is dropped entirely, so there is no trailing dash.
            var safeUser = string.IsNullOrEmpty(user) ? null : $"-{Sanitize(user)}";
            var fileName = $"{Sanitize(packageId)}-{timestamp}{safeUser}.log";
            var path = Path.Combine(_installsDir, fileName);

            // The header and output are separated by one blank line. A null fullOutput is written
            // as empty text.
            File.WriteAllText(path, header + Environment.NewLine + Environment.NewLine + fullOutput, Encoding.UTF8);
            _logger.Information("Wrote install log {Path} ({Chars} chars)", path, fullOutput?.Length ?? 0);

            // Pruning runs only after a successful write and handles its own failures, so it never
            // changes the returned path.
            Prune();
            return path;
        }
        catch (Exception ex)
        {
            // Every failure, including a bad directory or a locked file, becomes null so that
            // install flow never breaks on logging.
            _logger.Warning(ex, "Failed to write install log for {PackageId}", packageId);
            return null;
        }
    }

    private void Prune()
    {
        try
        {
            var cutoff = DateTime.UtcNow.AddDays(-RetentionDays);
            // Only *.log files are considered; anything else in the folder is never touched.
            foreach (var file in Directory.EnumerateFiles(_installsDir, "*.log"))
            {
                // Age is taken from the last write time, so a file that is rewritten keeps being
                // retained.
                if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
            }
        }
        catch (Exception ex)
        {
            // Logged at Debug only; a failed prune is retried on the next successful Write.
            _logger.Debug(ex, "Install-log prune failed in {Dir}", _installsDir);
        }
    }

    private static string Sanitize(string value)
    {
        // This covers the characters that are invalid in file names on the current OS; the
        // explicit backslash replacement below also handles platforms where backslash is allowed.
        foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
        // Package ids can be path-like — flatten to a single file-name-safe token rather than
        // treating them as a subpath.
        return value.Replace('\\', '_');
    }
}
