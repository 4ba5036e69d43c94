using Serilog;

namespace WelvoRa.Shared.Logging;

/// <summary>
/// Hooks process-wide exception handlers so exceptions that escape the Generic Host's own
/// try/catch (e.g. from a fire-and-forget task, or after the host has stopped) are still
/// logged instead of just crashing silently.
/// </summary>
/// <remarks>
/// Call once, early in <c>Program.Main</c> after <see cref="SerilogSetup.CreateBootstrapLogger"/>
/// has set <c>Log.Logger</c>.
/// </remarks>
public static class GlobalExceptionLogging
{
    /// <summary>
    /// Wires <see cref="AppDomain.UnhandledException"/> and
    /// <see cref="TaskScheduler.UnobservedTaskException"/>.
    /// </summary>
    /// <param name="applicationName">Same name passed to <see cref="SerilogSetup.Configure"/>;
    /// included in each log entry for consistency with the rest of the log stream.</param>
    public static void HookCommonHandlers(string applicationName)
    {
        // The handler runs on whatever thread threw, and may be the last code that runs before the
        // process ends.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject may be a non-Exception object, so ex can be null; the message falls
            // back to "<null>".
            var ex = e.ExceptionObject as Exception;
            Log.Fatal(ex,
                "[{App}] AppDomain unhandled exception (terminating={Terminating}): {Message}",
                applicationName, e.IsTerminating, ex?.Message ?? "<null>");

            // Force the final log entry to disk before the runtime tears the process down.
            if (e.IsTerminating)
            {
                // Without this flush, buffered sinks can lose the fatal entry when the runtime
                // terminates the process.
                Log.CloseAndFlush();
            }
        };

        // Raised only when a faulted task that nobody awaited is finalized by the GC, so the entry
        // can appear long after the fault.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception,
                "[{App}] Unobserved Task exception: {Message}",
                applicationName, e.Exception.Message);

            // Mark as observed so the exception doesn't escalate.
            e.SetObserved();
        };
    }
}
