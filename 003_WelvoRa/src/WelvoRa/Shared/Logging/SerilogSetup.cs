using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Events;

namespace WelvoRa.Shared.Logging;

/// <summary>
/// Centralised Serilog setup for the kiosk processes. Logs go to two sinks:
/// <list type="bullet">
///   <item>Console.</item>
///   <item>File — <c>C:\ProgramData\WelvoRa\logs\&lt;ApplicationName&gt;-&lt;yyyyMMdd&gt;.log</c>,
///         daily-rolling, 90-day retention. Each line carries an
///         <c>[Application]</c> tag so the shared log directory stays readable when
///         several processes write into it.</item>
/// </list>
///
/// Thresholds are overridable via the <c>Serilog</c> config section in
/// <c>appsettings.json</c> (see <c>Serilog.Settings.Configuration</c>).
/// </summary>
public static class SerilogSetup
{
    /// <summary>
    /// Fixed Windows path with no configuration override; both loggers and InstallLogWriter's
    /// default point here.
    /// </summary>
    private const string DefaultLogPath = @"C:\ProgramData\WelvoRa\logs";

    /// <summary>
    /// Console lines omit date, Application and SourceContext to stay short; the file template
    /// keeps them.
    /// </summary>
    private const string ConsoleTemplate =
        "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// Needs the Application property; the bootstrap logger never sets it, so bootstrap lines
    /// render the token without a value.
    /// </summary>
    private const string FileTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{Application}] [{SourceContext}] {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// Minimal logger used before <c>appsettings.json</c> has been loaded — covers the
    /// earliest in-<c>Main</c> exceptions (config bind, etc.). Replaced by
    /// <see cref="Configure"/> once configuration is available.
    /// </summary>
    public static void CreateBootstrapLogger()
    {
        // Not read from configuration, since none exists yet; only seven days of bootstrap files
        // are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .Enrich.WithMachineName()
            .WriteTo.Console(outputTemplate: ConsoleTemplate)
            .WriteTo.File(
                path: Path.Combine(DefaultLogPath, "bootstrap-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7,
                outputTemplate: FileTemplate)
            .CreateLogger();
    }

    /// <summary>
    /// Builds and assigns the global <see cref="Log.Logger"/>. Call once, immediately after
    /// <c>Host.CreateApplicationBuilder</c> returns.
    /// </summary>
    /// <param name="configuration">The already-assembled application configuration.</param>
    /// <param name="applicationName">
    /// Per-process name. Used as both the log-file prefix and the <c>Application</c> enricher
    /// added to every log entry — this lets processes share one log folder without their
    /// lines getting tangled up.
    /// </param>
    public static void Configure(IConfiguration configuration, string applicationName)
    {
        // Ensures the folder exists before the file sink opens its first file.
        Directory.CreateDirectory(DefaultLogPath);

        // ReadFrom.Configuration comes first, so the config section sets the levels while the
        // sinks added in code are always present as well.
        var bootstrapLogger = Log.Logger;
        Log.Logger = new LoggerConfiguration()
            .ReadFrom.Configuration(configuration)
            .Enrich.WithProperty("Application", applicationName)
            .Enrich.WithMachineName()
            .Enrich.WithEnvironmentName()
            .WriteTo.Console(outputTemplate: ConsoleTemplate)
            .WriteTo.File(
                path: Path.Combine(DefaultLogPath, $"{applicationName}-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 90,
                outputTemplate: FileTemplate)
            .CreateLogger();
        // Disposing the replaced logger closes the bootstrap file it still holds open.
        (bootstrapLogger as IDisposable)?.Dispose();
    }
}
