/*
 * Logs a fixed block of Information lines describing the starting process: the version from
 * KioskVersion, start time, process id, machine, user, OS, runtime, architecture and directories.
 * The block is framed by separator rules, and one customer-settings line is added when options are
 * given.
 */
using System.Runtime.InteropServices;
using Serilog;
using WelvoRa.Shared.Configuration;

namespace WelvoRa.Shared.Logging;

/// <summary>
/// Writes a prominent startup block to the log, so each new run is easy to spot in a busy log
/// file and the released build's version is always visible.
/// </summary>
public static class StartupBanner
{
    public static void Write(ILogger logger, string applicationName, KioskOptions? options = null)
    {
        // Local and UTC times come from two separate clock reads, so they can differ slightly.
        var now = DateTime.Now;
        var utc = DateTime.UtcNow;

        // The separator is passed as a {Banner} property value instead of literal template text;
        // the middle rule is followed by the application name.
        logger.Information("{Banner}", "============================================================");
        logger.Information("{Banner} {Application} starting", "============================================================", applicationName);
        logger.Information("{Banner}", "============================================================");
        // The first read of KioskVersion.Value resolves the version and caches it for the rest of
        // the process.
        logger.Information("Version:       {Version}", KioskVersion.Value);
        // The local time carries its UTC offset (zzz), and the UTC string ends in a literal Z.
        logger.Information("Started at:    {LocalTime} (local) / {UtcTime} (UTC)",
            now.ToString("yyyy-MM-dd HH:mm:ss zzz"), utc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
        logger.Information("Application:   {Application}", applicationName);
        logger.Information("Process Id:    {Pid}", Environment.ProcessId);
        logger.Information("Machine:       {Machine}", Environment.MachineName);
        logger.Information("User:          {Domain}\\{User}", Environment.UserDomainName, Environment.UserName);
        logger.Information("OS:            {OS}", Environment.OSVersion);
        logger.Information(".NET runtime:  {Runtime}", RuntimeInformation.FrameworkDescription);
        logger.Information("Architecture:  {Arch} (process) / {OsArch} (OS)",
            RuntimeInformation.ProcessArchitecture, RuntimeInformation.OSArchitecture);
        logger.Information("Working dir:   {Cwd}", Environment.CurrentDirectory);
        logger.Information("Base dir:      {BaseDir}", AppContext.BaseDirectory);

        if (options is not null)
        {
            // Options are optional; callers that don't pass them get the banner without this line.
            logger.Information("Customer:      {Customer} (BaseUrl: {BaseUrl}, PipeName: {PipeName}, ScriptTimeout: {Timeout}min, PollInterval: {Poll}min)",
                options.Customer, options.BaseUrl, options.PipeName, options.ScriptTimeoutMinutes, options.PollIntervalMinutes);
        }

        // The closing rule ends the block whether or not the customer line was written.
        logger.Information("{Banner}", "============================================================");
    }
}
