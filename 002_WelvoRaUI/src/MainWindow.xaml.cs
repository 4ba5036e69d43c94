using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using WelvoRa.Shared.Logging;
using WelvoRa.UI.Services;
using WelvoRa.UI.ViewModels;
using WelvoRa.UI.Views;

namespace WelvoRa.UI;

public partial class MainWindow : System.Windows.Window
{
	private readonly MainViewModel _viewModel;
	private readonly TrayIconService _trayIconService;
	private readonly BrandingService _brandingService;
	private bool _isExiting;

	public MainWindow(MainViewModel viewModel, TrayIconService trayIconService, BrandingService brandingService)
	{
		InitializeComponent();

		_viewModel = viewModel;
		_trayIconService = trayIconService;
		_brandingService = brandingService;

		DataContext = _viewModel;
		VersionText.Text = KioskVersion.Value;
		VersionText.ToolTip = $"Build version: {KioskVersion.Value}";

		// Wire tray icon actions
		_trayIconService.SetWindowActions(
			showWindow: () => RestoreWindow(),
			exitApp: () => ExitApplication());

		// Subscribe to connection state changes
		_viewModel.PropertyChanged += OnViewModelPropertyChanged;
		UpdateConnectionDot();

		// Wire loaded event for auto-connect and auto-load
		Loaded += OnWindowLoaded;

		// Ctrl+L → open today's UI log file in the default text editor
		InputBindings.Add(new KeyBinding(new OpenLogCommand(), Key.L, ModifierKeys.Control));
	}

	private sealed class OpenLogCommand : ICommand
	{
		private const string LogDirectory = @"C:\ProgramData\WelvoRa\logs";

		public event EventHandler? CanExecuteChanged;
		public bool CanExecute(object? parameter) => true;

		public void Execute(object? parameter)
		{
			// The file name is built from the local date, e.g. ui-20240131.log, and must match how
			// SerilogSetup names the "ui" application's daily files in the logs folder.
			var candidate = $"ui-{DateTime.Now:yyyyMMdd}.log";
			var path = Path.Combine(LogDirectory, candidate);
			if (File.Exists(path))
			{
				Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
				return;
			}

			// Falls back to opening the logs directory itself if today's file doesn't exist yet.
			if (Directory.Exists(LogDirectory))
				Process.Start(new ProcessStartInfo(LogDirectory) { UseShellExecute = true });
		}
	}

	private void OnWindowLoaded(object sender, RoutedEventArgs e)
	{
		Log.Information(
			"MainWindow.Loaded: ActualWidth={W:N0} ActualHeight={H:N0} WindowState={WS} Visibility={V} CatalogContent.IsVisible={CV} CatalogContent.ActualSize={CW:N0}x{CH:N0}",
			ActualWidth, ActualHeight, WindowState, Visibility,
			CatalogContent.IsVisible, CatalogContent.ActualWidth, CatalogContent.ActualHeight);

		// Inventory loads right away — it's local WMI/registry/disk calls and never
		// touches the API, so it should show up regardless of network state.
		if (_viewModel.ShowInventoryTab && _viewModel.Inventory.LoadCommand.CanExecute(null))
			_viewModel.Inventory.LoadCommand.Execute(null);

		// Hide the logo slot immediately so the header doesn't show an empty white
		// rectangle while the branding API call is in flight. We'll reveal it (or keep
		// it hidden on 404) once the API responds.
		LogoImage.Visibility = Visibility.Collapsed;
		// Runs on the UI thread until its first await, and ConfigureAwait(true) inside brings it
		// back there, so LogoImage is only touched on the dispatcher.
		_ = LoadBrandingLogoAsync();   // fire-and-forget — we don't await in Loaded

		// Auto-load catalog.
		if (_viewModel.Catalog.LoadCatalogCommand.CanExecute(null))
		{
			_viewModel.Catalog.LoadCatalogCommand.Execute(null);
		}

		// Connect to the Worker pipe in the background.
		_ = Task.Run(() => _viewModel.ConnectToPipeAsync());
	}

	/// <summary>
	/// Async wrapper around BrandingService.GetLogoAsync. Updates the LogoImage Source
	/// + Visibility on the dispatcher once the response arrives.
	/// </summary>
	private async Task LoadBrandingLogoAsync()
	{
		var t0 = Stopwatch.GetTimestamp();
		try
		{
			var logo = await _brandingService.GetLogoAsync().ConfigureAwait(true);
			var elapsed = Stopwatch.GetElapsedTime(t0);

			if (logo is null)
			{
				Log.Information(
					"Branding logo unavailable ({ElapsedMs} ms); hiding slot",
					elapsed.TotalMilliseconds);
				LogoImage.Visibility = Visibility.Collapsed;
				return;
			}

			Log.Information(
				"Branding logo loaded in {ElapsedMs} ms",
				elapsed.TotalMilliseconds);
			LogoImage.Source = logo;
			LogoImage.Visibility = Visibility.Visible;
		}
		catch (Exception ex)
		{
			Log.Warning(ex, "Branding logo fetch threw; hiding slot");
			LogoImage.Visibility = Visibility.Collapsed;
		}
	}

	protected override void OnClosing(CancelEventArgs e)
	{
		// Only ExitApplication sets _isExiting; every other close, including Alt+F4 and the
		// title-bar X, hides the window to the tray.
		if (!_isExiting)
		{
			// Hide to tray instead of closing
			e.Cancel = true;
			Hide();
			return;
		}

		base.OnClosing(e);
	}

	protected override void OnStateChanged(EventArgs e)
	{
		base.OnStateChanged(e);
		// Minimizing also hides to the tray. The state is reset to Normal so that a later Show
		// does not bring back a minimized window.
		if (WindowState == WindowState.Minimized)
		{
			Hide();
			WindowState = WindowState.Normal;
		}
	}

	public void RestoreWindow()
	{
		Show();
		WindowState = WindowState.Normal;
		Activate();
	}

	public void ExitApplication()
	{
		// Must be set before Shutdown, because Shutdown closes this window and OnClosing would
		// otherwise cancel the close.
		_isExiting = true;
		_viewModel.StopConnection();
		_trayIconService.Dispose();
		System.Windows.Application.Current.Shutdown();
	}

	private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(MainViewModel.IsConnected))
		{
			Dispatcher.Invoke(UpdateConnectionDot);
		}
	}

	private void UpdateConnectionDot()
	{
		ConnectionDot.Fill = _viewModel.IsConnected
			? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LimeGreen)
			: new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
	}

	private void OnHistoryClick(object sender, RoutedEventArgs e)
	{
		// New HistoryWindow per click, owned by MainWindow, non-modal.
		var host = (App)System.Windows.Application.Current;
		// Services is null until the host is built; by the time this window exists it has been
		// set.
		var provider = host.Services ?? throw new InvalidOperationException("DI container is not ready");
		// HistoryWindow is transient, so each click opens a new window with its own
		// HistoryViewModel.
		var historyWindow = provider.GetRequiredService<HistoryWindow>();
		historyWindow.Owner = this;
		historyWindow.Show();
	}
}
