using System.Diagnostics;
using System.IO;
using System.Windows;
using WelvoRa.UI.History;

namespace WelvoRa.UI.Views;

// Simple log viewer window. Owns no business logic - just renders the
// LogView DTO and handles Copy / Open-file / Close.
public partial class LogViewerWindow : Window
{
    private readonly string _logPath;

    public LogViewerWindow(LogView view)
    {
        InitializeComponent();
        HeaderText.Text = view.Header;
        Title = view.Title;
        _logPath = view.LogPath;
        // An empty or null output shows a placeholder, so Copy then copies that placeholder text.
        LogText.Text = string.IsNullOrEmpty(view.Output) ? "No log captured for this entry." : view.Output;
        // The file check runs once here; a file created later stays disabled until the window
        // reopens.
        OpenFileButton.IsEnabled = !string.IsNullOrEmpty(_logPath) && File.Exists(_logPath);
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(LogText.Text); }
        catch { /* clipboard busy - ignore */ }
    }

    private void OnOpenFile(object sender, RoutedEventArgs e)
    {
        // Rechecked because the file may have been deleted since the window opened.
        if (string.IsNullOrEmpty(_logPath) || !File.Exists(_logPath)) return;
        try
        {
            // Shell execute opens the log in its associated viewer rather than running it.
            Process.Start(new ProcessStartInfo(_logPath) { UseShellExecute = true });
        }
        catch { /* fs error - silent */ }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
