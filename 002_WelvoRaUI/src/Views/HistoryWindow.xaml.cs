using WelvoRa.UI.ViewModels;

namespace WelvoRa.UI.Views;

/// <summary>
/// Floating History window, opened from the MainWindow header via the History button.
/// Designed to be shown non-modally (<see cref="System.Windows.Window.Show"/>) so the
/// user can keep working in the Catalog tab while reviewing past installs.
/// </summary>
public partial class HistoryWindow : System.Windows.Window
{
	public HistoryWindow(HistoryViewModel viewModel)
	{
		InitializeComponent();
		DataContext = viewModel;

		// Loads again on every open, because each window gets a new transient view model;
		// ConfigureAwait(true) keeps the bound updates on the UI thread.
		Loaded += async (_, _) => await viewModel.LoadAsync().ConfigureAwait(true);
	}
}
