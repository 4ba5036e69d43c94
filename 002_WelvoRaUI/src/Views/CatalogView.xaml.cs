/*
 * Writes the catalog view's load, resize, visibility and data-context changes to the global
 * Serilog logger, with only the Loaded entry at Information level and the rest at Debug.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelvoRa.UI.Views;

public partial class CatalogView : UserControl
{
	public CatalogView()
	{
		InitializeComponent();

		// Instrumentation: log this view's size, visibility and data context
		// so layout problems in the content area can be traced.
		Loaded += (_, _) =>
		{
			Serilog.Log.Information(
				"CatalogView.Loaded: ActualWidth={W:N0} ActualHeight={H:N0} IsVisible={Visible} DataContextType={DC}",
				ActualWidth, ActualHeight, IsVisible, DataContext?.GetType().FullName ?? "<null>");
		};

		// SizeChanged fires on every layout resize, so it logs at Debug to keep Information-level
		// logs quiet.
		SizeChanged += (_, e) =>
		{
			Serilog.Log.Debug(
				"CatalogView.SizeChanged: New={W:N0}x{H:N0}",
				e.NewSize.Width, e.NewSize.Height);
		};

		IsVisibleChanged += (_, e) =>
		{
			Serilog.Log.Debug(
				"CatalogView.IsVisibleChanged: {Old} -> {New}",
				e.OldValue, e.NewValue);
		};

		DataContextChanged += (_, e) =>
		{
			// Only type names are logged, and a cleared data context shows as "<null>".
			Serilog.Log.Debug(
				"CatalogView.DataContextChanged: Old={Old} New={New}",
				e.OldValue?.GetType().FullName ?? "<null>",
				e.NewValue?.GetType().FullName ?? "<null>");
		};
	}
}
