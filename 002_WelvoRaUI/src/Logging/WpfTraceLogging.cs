using System.Diagnostics;
using WelvoRa.Shared.Logging;

namespace WelvoRa.UI.Logging;

/// <summary>
/// Routes <see cref="Trace"/> output and WPF's data-binding errors (warnings and worse) into
/// Serilog through <see cref="SerilogTraceListener"/>.
/// </summary>
public static class WpfTraceLogging
{
	public static void Wire()
	{
		// WPF writes binding traces only under a debugger unless its sources are refreshed;
		// Refresh also resets Trace.Listeners, so it comes before any listener is added.
		PresentationTraceSources.Refresh();
		Trace.Listeners.Add(new SerilogTraceListener("Trace"));

		var dataBinding = PresentationTraceSources.DataBindingSource;
		dataBinding.Listeners.Add(new SerilogTraceListener("WPF.DataBinding"));
		dataBinding.Switch.Level = SourceLevels.Warning;
	}
}
