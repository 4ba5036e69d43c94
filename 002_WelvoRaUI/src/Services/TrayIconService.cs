using System.Drawing;
using System.Windows.Forms;

namespace WelvoRa.UI.Services;

/// <summary>
/// The kiosk's notification-area icon: double-click or Open shows the window, Exit quits the
/// application, and install results show as balloons.
/// </summary>
public sealed class TrayIconService : IDisposable
{
	private readonly NotifyIcon _notifyIcon;
	private Action? _showWindow;
	private Action? _exitApp;

	public TrayIconService()
	{
		var menu = new ContextMenuStrip();
		menu.Items.Add("Open", null, (_, _) => _showWindow?.Invoke());
		menu.Items.Add("Exit", null, (_, _) => _exitApp?.Invoke());

		_notifyIcon = new NotifyIcon
		{
			Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
			Text = "Software Kiosk",
			ContextMenuStrip = menu,
			Visible = true,
		};
		_notifyIcon.DoubleClick += (_, _) => _showWindow?.Invoke();
	}

	public void SetWindowActions(Action showWindow, Action exitApp)
	{
		_showWindow = showWindow;
		_exitApp = exitApp;
	}

	public void ShowInstallSuccess(string name) =>
		_notifyIcon.ShowBalloonTip(5000, "Installation complete", $"{name} was installed successfully.", ToolTipIcon.Info);

	public void ShowInstallFailure(string name) =>
		_notifyIcon.ShowBalloonTip(5000, "Installation failed", $"{name} could not be installed. Contact your IT administrator.", ToolTipIcon.Error);

	public void Dispose()
	{
		_notifyIcon.Visible = false;
		_notifyIcon.ContextMenuStrip?.Dispose();
		_notifyIcon.Dispose();
	}
}
