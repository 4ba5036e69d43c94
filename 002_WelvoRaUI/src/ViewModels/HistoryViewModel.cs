/*
 * Builds one history list from two sources, install records and the current user's user-config
 * snapshots, and opens a log dialog for a chosen row. LoadAsync reads installs first, then user
 * configs for the identity captured at construction, merges them and keeps the newest 200. A
 * failure in the user-config part is only logged, so install rows still appear. A failure anywhere
 * else sets ErrorMessage and leaves Entries as it was. IsLoading is true for the whole load and is
 * always cleared in finally.
 */
using System.Collections.ObjectModel;
using System.Security.Principal;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using WelvoRa.UI.History;

namespace WelvoRa.UI.ViewModels;

public sealed partial class HistoryViewModel : ObservableObject
{
    private readonly IInstallHistoryStore _store;
    private readonly IUserConfigStateStore _userConfigStore;
    private readonly ILogger _logger;
    private readonly string _sid;

    public ObservableCollection<HistoryRow> Entries { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    public HistoryViewModel(IInstallHistoryStore store, IUserConfigStateStore userConfigStore, ILogger logger)
    {
        _store = store;
        _userConfigStore = userConfigStore;
        _logger = logger.ForContext<HistoryViewModel>();
        // The user's Windows SID keys user-config lookups; when the identity has no SID, the plain
        // user name is used instead.
        _sid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // ConfigureAwait(true) resumes on the captured UI context, which is needed because
            // Entries is changed later in this method.
            var installs = await _store.GetAllAsync(200, CancellationToken.None).ConfigureAwait(true);
            var rows = installs
                .Select(e => new HistoryRow(
                    e.TimestampUtc, "Install", e.Product, e.Version,
                    e.Status.ToString(), e.ExitCode, e.RequestedBy, e.Output, e.LogPath))
                .ToList();

            // This inner try keeps a user-config failure from reaching the outer catch, which
            // would discard the install rows.
            try
            {
                var userConfigs = await _userConfigStore.GetForUserAsync(_sid, CancellationToken.None).ConfigureAwait(true);
                foreach (var snap in userConfigs.Values)
                {
                    rows.Add(new HistoryRow(
                        snap.AppliedAtUtc, "User config", snap.PackageId, null,
                        snap.Status.ToString(), snap.ExitCode, Environment.UserName, snap.Output, snap.LogPath));
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Failed to load user-config history; install history will still be shown");
            }

            // The merged list can exceed 200, for example 200 installs plus 30 snapshots gives 230
            // rows, so it is sorted newest first and cut back to 200.
            var sortedRows = rows.OrderByDescending(r => r.WhenUtc).Take(200).ToList();
            // Entries is get-only, so it is cleared and refilled in place to keep the same bound
            // collection.
            Entries.Clear();
            foreach (var row in sortedRows)
                Entries.Add(row);

            _logger.Information("Loaded {Count} history entries", Entries.Count);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to load install history");
            ErrorMessage = "Could not load install history.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ShowLog(HistoryRow? row)
    {
        if (row == null)
            return;
        // The dialog is owned by the first open HistoryWindow, or has no owner if none is found,
        // and ShowDialog blocks until it is closed.
        var owner = System.Windows.Application.Current?.Windows.OfType<WelvoRa.UI.Views.HistoryWindow>().FirstOrDefault();
        var window = new WelvoRa.UI.Views.LogViewerWindow(row.ToLogView()) { Owner = owner };
        window.ShowDialog();
    }
}
