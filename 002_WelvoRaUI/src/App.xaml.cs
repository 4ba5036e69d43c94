using System.Diagnostics;
using System.Threading;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Serilog;
using WelvoRa.Shared.Configuration;
using WelvoRa.Shared.Detection;
using WelvoRa.Shared.Logging;
using WelvoRa.Shared.Pipes;
using WelvoRa.Shared.Security;
using WelvoRa.Shared.Services;
using WelvoRa.Shared.Telemetry;
using WelvoRa.UI.Detection;
using WelvoRa.UI.History;
using WelvoRa.UI.Logging;
using WelvoRa.UI.Services;
using WelvoRa.UI.ViewModels;
using WelvoRa.UI.Views;

namespace WelvoRa.UI;

public partial class App : Application
{
	/// <summary>
	/// Named mutex enforcing single instance of WelvoRa.UI per
	/// session. The second process signals the existing
	/// instance to restore its window instead of spawning a second UI.
	/// <c>Local\</c> namespace is per-session, so RDP users each get their
	/// own UI and Session 0 (the Worker) is unaffected.
	/// </summary>
	private const string SingleInstanceMutexName =
		@"Local\WelvoRa.UI.SingleInstance";

	/// <summary>Event the second process sets to ask the first to show.</summary>
	private const string ShowWindowEventName =
		@"Local\WelvoRa.UI.ShowWindow";

	private IHost? _host;
	private Mutex? _singleInstanceMutex;
	private EventWaitHandle? _showWindowEvent;

	public IServiceProvider? Services => _host?.Services;

	private void OnStartup(object sender, StartupEventArgs e)
	{
		var startupStopwatchTicks = Stopwatch.GetTimestamp();

		// Single-instance enforcement. If a UI process already
		// owns the well-known mutex, ask it to bring its window forward via a named
		// event and exit silently; otherwise take ownership, create the event, and
		// continue with the normal startup path.
		_singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
		// Mutex(true, ...) only grants ownership when createdNew is true; a second process in the
		// same session lands here without owning it, so it must not call ReleaseMutex.
		if (!createdNew)
		{
			SignalExistingInstance();
			// Dispose without release because this process never owned the mutex; the running
			// instance keeps holding it.
			_singleInstanceMutex.Dispose();
			_singleInstanceMutex = null;
			Shutdown(0);
			return;
		}

		// Created only by the owning instance, so a second process opening it by name finds this
		// handle. AutoReset wakes the listener once per Set, and a signal sent before the listener
		// starts stays pending until the first wait.
		_showWindowEvent = new EventWaitHandle(
			initialState: false,
			EventResetMode.AutoReset,
			ShowWindowEventName);

		// Initialize bootstrap logger before anything else
		SerilogSetup.CreateBootstrapLogger();
		GlobalExceptionLogging.HookCommonHandlers("WelvoRa.UI");

		// WPF dispatcher catches exceptions on the UI thread before AppDomain — log them too
		DispatcherUnhandledException += (_, ex) =>
		{
			// Handled stays false, so the exception still ends the process after it is logged.
			Log.Fatal(ex.Exception, "[WelvoRa.UI] Dispatcher unhandled exception: {Message}", ex.Exception.Message);
			// Don't mark as handled — still crash, but now we know why
		};

		try
		{
			// Banner immediately after bootstrap so even a failure during host build
			// produces a visible "Startup" log line.
			StartupBanner.Write(Log.Logger, "WelvoRa.UI");

			var t0 = Stopwatch.GetTimestamp();

			var builder = Host.CreateApplicationBuilder();

			// Kiosk options with startup validation (fail fast on misconfigured appsettings.json)
			builder.Services
				.AddOptions<KioskOptions>()
				.BindConfiguration("Kiosk")
				.ValidateOnStart();
			// With ValidateOnStart, this validator runs during _host.Start(); a bad "Kiosk"
			// section throws into the outer catch and ends the process with exit code 1.
			builder.Services.AddSingleton<IValidateOptions<KioskOptions>, KioskOptionsValidator>();

			// Serilog. We pass the host configuration so "Serilog" section from
			// appsettings.json is picked up.
			SerilogSetup.Configure(builder.Configuration, applicationName: "ui");
			builder.Services.AddSerilog();
			// Also registered as Serilog.ILogger because several factories below resolve that type
			// directly.
			builder.Services.AddSingleton(Log.Logger);

			// Bridge System.Diagnostics.Trace (TraceSource/Trace.WriteLine) into
			// Serilog.
			WpfTraceLogging.Wire();

			// Named HTTP client for the API, plus catalog and branding services.
			builder.Services.AddHttpClient("MileroApi");
			builder.Services.AddSingleton<PackageCatalogService>();
			builder.Services.AddSingleton<BrandingService>();

			// Tray icon service
			builder.Services.AddSingleton<TrayIconService>();

			// SQLite install history + per-user config state
			builder.Services.AddSingleton<IInstallHistoryStore, SqliteInstallHistoryStore>();
			builder.Services.AddSingleton<IUserConfigStateStore, SqliteUserConfigStateStore>();
			builder.Services.AddSingleton<IUserScriptExecutor, UserScriptExecutor>();

			// Install log writer
			builder.Services.AddSingleton(sp => new InstallLogWriter(
				logger: sp.GetRequiredService<Serilog.ILogger>()));

			// Detection services (shared with Worker)
			builder.Services.AddSingleton<IPipeClient>(sp =>
			{
				var options = sp.GetRequiredService<IOptions<KioskOptions>>().Value;
				var logger = sp.GetRequiredService<Serilog.ILogger>();
				return new PipeClient(options.PipeName, logger);
			});
			builder.Services.AddSingleton<IScriptValidator, ScriptValidator>();
			builder.Services.AddSingleton<IDetectionProbe, RegistryProbe>();
			builder.Services.AddSingleton<IDetectionProbe, FileProbe>();
			builder.Services.AddSingleton<WingetProbe>();
			// The probe is registered once as WingetProbe and forwarded here, so both resolutions
			// share one instance instead of creating two.
			builder.Services.AddSingleton<IDetectionProbe>(sp => sp.GetRequiredService<WingetProbe>());
			builder.Services.AddSingleton<IDetectionProbe, ScriptProbe>();
			// Probes are passed in registration order: registry, file, winget, script.
			builder.Services.AddSingleton<DetectionRunner>(sp =>
				new DetectionRunner(sp.GetServices<IDetectionProbe>(), sp.GetRequiredService<Serilog.ILogger>()));
			builder.Services.AddSingleton<UiDetectionRunner>();

			// Telemetry hosted service, tagged with the UI's component name.
			builder.Services.AddHostedService(sp => new TelemetryService(
				sp.GetRequiredService<IOptions<KioskOptions>>(),
				"WelvoRa.UI",
				sp.GetRequiredService<IHttpClientFactory>(),
				sp.GetRequiredService<Serilog.ILogger>()));

			// ViewModels — main, catalog and inventory are singletons; history is per window.
			builder.Services.AddSingleton<MainViewModel>();
			builder.Services.AddSingleton<CatalogViewModel>();
			builder.Services.AddSingleton<InventoryViewModel>();
			builder.Services.AddTransient<HistoryViewModel>();

			// Window — singleton so initialization happens once.
			builder.Services.AddSingleton<MainWindow>();
			builder.Services.AddTransient<HistoryWindow>();

			Log.Information(
				"Startup: DI configured in {Ms} ms",
				Stopwatch.GetElapsedTime(t0).TotalMilliseconds);

			t0 = Stopwatch.GetTimestamp();
			_host = builder.Build();
			_host.Start();
			Log.Information(
				"Startup: host built + started in {Ms} ms",
				Stopwatch.GetElapsedTime(t0).TotalMilliseconds);

			// Re-emit the banner now that we know the options — this gives the log a
			// second block with the resolved Kiosk config, which is what you want when
			// staring at a log file cold.
			var kiosk = _host.Services.GetRequiredService<IOptions<KioskOptions>>().Value;
			StartupBanner.Write(Log.Logger, "WelvoRa.UI", kiosk);

			// Initialize SQLite history store synchronously before anything reads history.
			t0 = Stopwatch.GetTimestamp();
			var historyStore = _host.Services.GetRequiredService<IInstallHistoryStore>();
			try
			{
				// Blocking on the UI thread is deliberate: history must be ready before any window
				// reads it. A failure is logged, and startup continues without history.
				historyStore.InitializeAsync(CancellationToken.None).GetAwaiter().GetResult();
				Log.Information(
					"Startup: SQLite history initialized in {Ms} ms",
					Stopwatch.GetElapsedTime(t0).TotalMilliseconds);
			}
			catch (Exception sqlInitEx)
			{
				Log.Warning(sqlInitEx, "Install history store failed to initialize; history features disabled for this session");
			}

			// Initialize the per-user config-state store.
			try
			{
				var userConfigStore = _host.Services.GetRequiredService<IUserConfigStateStore>();
				userConfigStore.InitializeAsync(CancellationToken.None).GetAwaiter().GetResult();
				Log.Information("Startup: user-config-state store initialized");
			}
			catch (Exception ucInitEx)
			{
				Log.Warning(ucInitEx, "User-config-state store failed to initialize; per-user config tracking disabled this session");
			}

			// Show the main window (or skip if launched hidden from startup)
			t0 = Stopwatch.GetTimestamp();
			var mainWindow = _host.Services.GetRequiredService<MainWindow>();
			Log.Information(
				"Startup: MainWindow resolved in {Ms} ms",
				Stopwatch.GetElapsedTime(t0).TotalMilliseconds);

			// When launched with "--minimized", the window is resolved but never shown, so it only
			// appears on a tray action or a second launch.
			var isMinimized = e.Args.Contains("--minimized", StringComparer.OrdinalIgnoreCase);
			if (!isMinimized)
			{
				t0 = Stopwatch.GetTimestamp();
				mainWindow.Show();
				Log.Information(
					"Startup: MainWindow.Show() returned in {Ms} ms",
					Stopwatch.GetElapsedTime(t0).TotalMilliseconds);
			}

			// Resolve TrayIconService to initialize tray icon
			_ = _host.Services.GetRequiredService<TrayIconService>();

			// Wire the cross-process "show window" event: the second process will
			// signal us when the user launches WelvoRa.UI again.
			// Runs on a background thread so it doesn't block the UI.
			StartShowWindowListener(mainWindow);

			Log.Information(
				"Milero Software Kiosk UI started (minimized: {IsMinimized}) — total OnStartup: {Ms} ms",
				isMinimized,
				Stopwatch.GetElapsedTime(startupStopwatchTicks).TotalMilliseconds);

			// Let MainWindow.Loaded handle auto-connect and catalog loading
		}
		catch (Exception ex)
		{
			Log.Fatal(ex, "Failed to start Milero Software Kiosk UI");
			System.Windows.MessageBox.Show(
				$"Failed to start application: {ex.Message}",
				"Startup Error",
				MessageBoxButton.OK,
				MessageBoxImage.Error);
			// Exit code 1 tells a startup failure apart from the silent exit with code 0 of a
			// second instance.
			Shutdown(1);
		}
	}

	/// <summary>
	/// Tells an already-running UI instance to restore its main window. Uses a
	/// Win32 named event in the <c>Local\</c> namespace so scope matches the
	/// single-instance mutex.
	/// </summary>
	private static void SignalExistingInstance()
	{
		try
		{
			using var showWindow = EventWaitHandle.OpenExisting(ShowWindowEventName);
			showWindow.Set();
		}
		catch
		{
			// Event might not exist yet (race on rapid double-click) — fine, just
			// exit silently. The user's next click will find it.
		}
	}

	/// <summary>
	/// Spawns the background thread that waits for a launching second instance
	/// to signal the event, then marshals a restore of the main window onto the
	/// dispatcher.
	/// </summary>
	private void StartShowWindowListener(MainWindow mainWindow)
	{
		var listener = new Thread(() =>
		{
			try
			{
				// WaitOne blocks indefinitely; disposing the event in OnExit ends the loop through
				// ObjectDisposedException, and IsBackground keeps this thread from holding the
				// process open.
				while (_showWindowEvent is not null && _showWindowEvent.WaitOne())
				{
					// Invoke rather than BeginInvoke, so each signal is handled before the next
					// wait, and a burst of launches turns into sequential restores.
					Dispatcher.Invoke(() => mainWindow.RestoreWindow());
				}
			}
			catch (ObjectDisposedException)
			{
				// Expected during shutdown
			}
		})
		{
			// A foreground thread would block process exit, because the wait above never returns
			// on its own.
			IsBackground = true,
			Name = "WelvoRa.UI ShowWindow listener",
		};
		listener.Start();
	}

	private void OnExit(object sender, ExitEventArgs e)
	{
		Log.Information("Milero Software Kiosk UI shutting down");

		if (_host is not null)
		{
			// Hosted services such as telemetry get at most 5 seconds to stop before the host is
			// disposed, which bounds how long exit can hang.
			_host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
			_host.Dispose();
		}

		// Disposed after the host stops; this also releases the listener thread blocked on it.
		_showWindowEvent?.Dispose();

		// Release the single-instance mutex so a relaunch gets a clean slate.
		if (_singleInstanceMutex is not null)
		{
			try
			{
				// ReleaseMutex throws ApplicationException when the calling thread does not own
				// the mutex, so it must run on the thread that created it in OnStartup.
				_singleInstanceMutex.ReleaseMutex();
			}
			catch (ApplicationException)
			{
				// We may not currently own it (e.g. startup shortcut launched us
				// while another instance still held it); safe to dispose anyway.
			}
			_singleInstanceMutex.Dispose();
		}

		// Last step, so log lines written during host shutdown are still flushed.
		Log.CloseAndFlush();
	}
}
