using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;
using WelvoRa.Service;
using WelvoRa.Service.Detection;
using WelvoRa.Service.Execution;
using WelvoRa.Service.Security;
using WelvoRa.Shared.Configuration;
using WelvoRa.Shared.Detection;
using WelvoRa.Shared.Logging;
using WelvoRa.Shared.Pipes;
using WelvoRa.Shared.Security;
using WelvoRa.Shared.Services;
using WelvoRa.Shared.Telemetry;

// Created before the host exists so that failures in the steps below, including host construction,
// still reach a logger.
SerilogSetup.CreateBootstrapLogger();
GlobalExceptionLogging.HookCommonHandlers("WelvoRa.Service");

try
{
    // Written again after the host is built, that time with the effective Kiosk options.
    StartupBanner.Write(Log.Logger, "WelvoRa.Service");
    DataDirectoryAcl.EnsureUsersCanWrite(Log.Logger);

    var builder = Host.CreateApplicationBuilder(args);

    // Windows Service integration — no-op when running in console mode.
    builder.Services.AddWindowsService(options => options.ServiceName = "WelvoRaService");

    // Bind KioskOptions from the "Kiosk" section and validate at startup so that an
    // invalid configuration causes an immediate, descriptive failure rather than NRE
    // at first use.
    builder.Services.AddOptions<KioskOptions>()
        .Bind(builder.Configuration.GetSection("Kiosk"))
        .ValidateOnStart();
    // ValidateOnStart only marks the options for checking; this validator supplies the rules that
    // the check applies.
    builder.Services.AddSingleton<IValidateOptions<KioskOptions>, KioskOptionsValidator>();

    // Logging — configure Serilog from the host configuration and register it.
    SerilogSetup.Configure(builder.Configuration, applicationName: "service");
    builder.Services.AddSerilog();
    // The instance is captured when this line runs; a logger assigned to Log.Logger later is not
    // seen by services that resolve ILogger.
    builder.Services.AddSingleton<ILogger>(Log.Logger);

    // Script validation
    builder.Services.AddSingleton<IScriptValidator, ScriptValidator>();

    // Script execution
    builder.Services.AddSingleton<IScriptExecutor, ScriptExecutor>();

    // Install log writer
    builder.Services.AddSingleton<InstallLogWriter>(sp =>
        new InstallLogWriter(sp.GetRequiredService<ILogger>()));

    // HTTP client — required by TelemetryService
    builder.Services.AddHttpClient();

    // Named-pipe IPC server. Reads PipeName from KioskOptions — the single source of truth.
    builder.Services.AddSingleton<IPipeServer>(sp =>
        new PipeServer(sp.GetRequiredService<IOptions<KioskOptions>>().Value.PipeName,
                       sp.GetRequiredService<ILogger>()));

    // Package catalog
    builder.Services.AddSingleton<PackageCatalogService>();

    // Software detection framework
    builder.Services.AddSingleton<IDetectionProbe, RegistryProbe>();
    builder.Services.AddSingleton<IDetectionProbe, FileProbe>();

    // WingetProbe is registered concretely, and also as an IDetectionProbe that resolves
    // to the same instance. This keeps callers that take a strongly-typed WingetProbe
    // (PipeServerHostedService.HandleWingetUpgradeAsync) working while also exposing
    // winget to the generic probe runner.
    builder.Services.AddSingleton<WingetProbe>();
    // A factory rather than a second type registration, so the probe runner and callers that take
    // WingetProbe share one instance instead of two.
    builder.Services.AddSingleton<IDetectionProbe>(sp => sp.GetRequiredService<WingetProbe>());

    builder.Services.AddSingleton<IDetectionProbe, ScriptProbe>();
    // GetServices yields every IDetectionProbe in registration order: registry, file, winget, then
    // script.
    builder.Services.AddSingleton(sp =>
        new DetectionRunner(sp.GetServices<IDetectionProbe>(), sp.GetRequiredService<ILogger>()));

    // Hosted services
    builder.Services.AddHostedService<PipeServerHostedService>();
    builder.Services.AddHostedService<DetectionHostedService>();
    // Built by a factory because the service name string cannot be resolved from the container.
    builder.Services.AddHostedService(sp =>
        new TelemetryService(
            sp.GetRequiredService<IOptions<KioskOptions>>(),
            "WelvoRa.Service",
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<ILogger>()));

    var host = builder.Build();

    // Log effective configuration once dependency injection has provided IOptions.
    var kiosk = host.Services.GetRequiredService<IOptions<KioskOptions>>().Value;
    StartupBanner.Write(Log.Logger, "WelvoRa.Service", kiosk);

    host.Run();
}
catch (Exception ex)
{
    // Fatal catch-all: log the unhandled exception and return a non-zero exit code.
    Log.Fatal(ex, "WelvoRa Service terminated unexpectedly");
    // The finally block still runs before this exit code is returned.
    return 1;
}
finally
{
    // Ensure every buffered log entry is written to disk before the process exits.
    Log.CloseAndFlush();
}

// Reached only after Run returns on a normal shutdown.
return 0;
