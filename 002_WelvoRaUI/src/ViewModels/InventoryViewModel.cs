/*
 * Lists installed winget packages from WingetProbe as rows, filters them by search text, and sends
 * per-row upgrade requests to a service over a pipe. LoadAsync rebuilds the full list _all sorted
 * by name, reapplies the filter into Packages and sets the summary. UpgradeAsync sends the request
 * and sets the row's status from the immediate reply. Later progress arrives through the pipe's
 * OnStatusUpdate event and is matched by package id to a row in _all. A success report triggers a
 * fresh load.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using WelvoRa.Shared.Detection;
using WelvoRa.Shared.Enums;
using WelvoRa.Shared.Models;
using WelvoRa.Shared.Pipes;

namespace WelvoRa.UI.ViewModels;

public sealed partial class InventoryViewModel : ObservableObject
{
    private readonly WingetProbe _wingetProbe;
    private readonly IPipeClient _pipeClient;
    private readonly ILogger _logger;

    public ObservableCollection<InstalledPackageRow> Packages { get; } = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _summary = "Not loaded yet.";

    /// <summary>
    /// _all is the full unfiltered list, and Packages is only the filtered view of it, so status
    /// updates are looked up in _all and still reach rows hidden by the filter.
    /// </summary>
    private List<InstalledPackageRow> _all = new();

    public InventoryViewModel(WingetProbe wingetProbe, IPipeClient pipeClient, ILogger logger)
    {
        _wingetProbe = wingetProbe;
        _pipeClient = pipeClient;
        _logger = logger.ForContext<InventoryViewModel>();
        _pipeClient.OnStatusUpdate += OnPipeStatusUpdate;
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        // The probe cache is invalidated before each fetch, so a reload after an upgrade asks for
        // the inventory again.
        _wingetProbe.InvalidateCache();

        try
        {
            var snapshots = await _wingetProbe.GetInventoryAsync().ConfigureAwait(true);
            // Each load creates new row objects, so a status arriving for a row from an earlier
            // load finds the new row and, since that row is not upgrading, is ignored.
            _all = snapshots.Values
                .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .Select(p => new InstalledPackageRow(p))
                .ToList();

            ApplyFilter(SearchText);

            // For example, 40 packages with 3 updatable yields "40 installed package(s); 3 with
            // updates available."
            var updatable = _all.Count(p => p.IsUpdateAvailable);
            Summary = $"{_all.Count} installed package(s); {updatable} with updates available.";
            _logger.Information("Inventory tab loaded: {Total} packages, {Updatable} updatable", _all.Count, updatable);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Inventory tab load failed");
            ErrorMessage = ex.Message;
            Summary = "Failed to load inventory.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task UpgradeAsync(InstalledPackageRow? row)
    {
        // Null rows, rows without an update and rows already upgrading are ignored, so repeated
        // clicks send at most one request per upgrade.
        if (row == null || !row.IsUpdateAvailable || row.IsUpgrading)
            return;

        // Without a connection the row is marked failed and nothing is sent.
        if (!_pipeClient.IsConnected)
        {
            _logger.Warning("Upgrade for {PackageId} blocked — pipe not connected", row.Id);
            row.SetUpgradeFailed("Service unavailable");
            return;
        }

        // The row is marked as upgrading before the await, so CanUpgrade turns false at once.
        row.SetUpgradeStarting();

        var request = new InstallRequest(
            Type: PipeMessageTypes.WingetUpgradeRequest,
            PackageId: row.Id,
            PackageName: row.Name,
            ScriptUrl: string.Empty,
            RequestedBy: Environment.UserDomainName + "\\" + Environment.UserName,
            MachineName: Environment.MachineName,
            Timestamp: DateTime.UtcNow
        );

        _logger.Information("Sending winget upgrade request for {PackageId} ({Name}) {InstalledVersion} → {AvailableVersion}",
            row.Id, row.Name, row.InstalledVersion, row.AvailableVersion);

        try
        {
            var response = await _pipeClient.SendInstallRequestAsync(request, CancellationToken.None).ConfigureAwait(true);
            // Only Accepted keeps the row upgrading. Busy and every other status end the upgrade
            // as failed, using the reply message or, failing that, the status name.
            switch (response.Status)
            {
                case InstallStatus.Accepted:
                    row.SetUpgradeProgress(response.Message ?? "Upgrade accepted...");
                    break;
                case InstallStatus.Busy:
                    row.SetUpgradeFailed(response.Message ?? "Service busy");
                    break;
                default:
                    row.SetUpgradeFailed(response.Message ?? response.Status.ToString());
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Upgrade pipe send failed for {PackageId}", row.Id);
            row.SetUpgradeFailed(ex.Message);
        }
    }

    private void OnPipeStatusUpdate(InstallStatusResponse status)
    {
        // Ids match case-insensitively, and updates for unknown rows or rows that are not
        // upgrading are dropped.
        var row = _all.FirstOrDefault(r => string.Equals(r.Id, status.PackageId, StringComparison.OrdinalIgnoreCase));
        if (row == null || !row.IsUpgrading)
            return;

        // The event may be raised off the UI thread, so the bound row changes run through the
        // dispatcher. Invoke blocks the raising thread until they finish, and if there is no
        // Application, nothing happens.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            switch (status.Status)
            {
                case InstallStatus.Running:
                    row.SetUpgradeProgress(status.Message ?? "Upgrading...");
                    break;
                case InstallStatus.Succeeded:
                    _logger.Information("Upgrade completed for {PackageId}", row.Id);
                    row.SetUpgradeCompleted();
                    // The reload is not awaited, and it replaces _all with new rows. Statuses
                    // other than Running, Succeeded and Failed fall through with no effect.
                    LoadAsync(); // refresh inventory
                    break;
                case InstallStatus.Failed:
                    _logger.Warning("Upgrade failed for {PackageId}: {Message}", row.Id, status.Message);
                    row.SetUpgradeFailed(status.Message ?? "Upgrade failed");
                    break;
            }
        });
    }

    /// <summary>
    /// A blank or whitespace filter shows every row. Otherwise a row is kept when its Name, Id or
    /// Publisher contains the text, ignoring case, and a null field counts as no match.
    /// </summary>
    private void ApplyFilter(string? filter)
    {
        Packages.Clear();
        IEnumerable<InstalledPackageRow> source = _all;
        if (!string.IsNullOrWhiteSpace(filter))
        {
            source = _all.Where(p =>
                (p.Name?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (p.Id?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (p.Publisher?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false));
        }
        foreach (var p in source)
            Packages.Add(p);
    }

    /// <summary>
    /// The toolkit calls this after each SearchText change, so the view refilters on every edit.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter(value);
    }
}

public sealed partial class InstalledPackageRow : ObservableObject
{
    /// <summary>
    /// Starts as the update summary from the constructor and is then overwritten by the SetUpgrade
    /// methods.
    /// </summary>
    [ObservableProperty]
    private string _statusText;

    /// <summary>
    /// Changing IsUpgrading also raises a change notice for CanUpgrade, so anything bound to
    /// CanUpgrade updates with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpgrade))]
    private bool _isUpgrading;

    public InstalledPackageRow(WingetProbe.InstalledPackageSnapshot snap)
    {
        Id = snap.Id;
        Name = snap.Name;
        Publisher = snap.Publisher;
        InstalledVersion = snap.InstalledVersion;
        AvailableVersion = snap.AvailableVersion;
        Source = snap.Source;
        IsUpdateAvailable = snap.IsUpdateAvailable;
        // The backing field is set directly in the constructor. For example, an update to 2.1
        // shows "Update available → 2.1", and a null available version shows "?".
        _statusText = IsUpdateAvailable ? $"Update available → {AvailableVersion ?? "?"}" : "Up to date";
    }

    public string Id { get; }
    public string Name { get; }
    public string Publisher { get; }
    public string InstalledVersion { get; }
    public string AvailableVersion { get; }
    public string Source { get; }
    public bool IsUpdateAvailable { get; }
    public bool CanUpgrade => IsUpdateAvailable && !IsUpgrading;

    public void SetUpgradeStarting()
    {
        IsUpgrading = true;
        StatusText = "Starting upgrade...";
    }

    public void SetUpgradeProgress(string message)
    {
        IsUpgrading = true;
        StatusText = message;
    }

    /// <summary>
    /// IsUpdateAvailable is get-only and stays true, so CanUpgrade becomes true again until the
    /// reload replaces this row.
    /// </summary>
    public void SetUpgradeCompleted()
    {
        IsUpgrading = false;
        StatusText = "Upgrade complete — refreshing...";
    }

    /// <summary>
    /// For example, a Busy reply without a message gives "Upgrade failed: Service busy".
    /// </summary>
    public void SetUpgradeFailed(string message)
    {
        IsUpgrading = false;
        StatusText = $"Upgrade failed: {message}";
    }
}
