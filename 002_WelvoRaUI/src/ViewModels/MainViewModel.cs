/*
 * Root view model that holds the catalog and inventory child view models, tracks whether the pipe
 * service is connected, and shows a status line. That status line follows the catalog's
 * StatusMessage and is also overwritten by the connection loop. ConnectToPipeAsync retries
 * ConnectAsync every 10 seconds until it succeeds or its token is cancelled, either by
 * StopConnection or by a later ConnectToPipeAsync call. Bound properties are set through the
 * application dispatcher because the awaits use ConfigureAwait(false).
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Options;
using Serilog;
using WelvoRa.Shared.Configuration;
using WelvoRa.Shared.Pipes;

namespace WelvoRa.UI.ViewModels;

/// <summary>
/// Root ViewModel hosting both catalog and inventory views with tab navigation
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly IPipeClient _pipeClient;
    private readonly ILogger _logger;
    /// <summary>
    /// Belongs to the current connect loop; replaced on each ConnectToPipeAsync call and set to
    /// null by StopConnection.
    /// </summary>
    private CancellationTokenSource? _connectionCts;
    
    /// <summary>
    /// The generated IsConnected property also raises a change notification for
    /// ConnectionStatusText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionStatusText))]
    private bool _isConnected;

    public CatalogViewModel Catalog { get; }
    public InventoryViewModel Inventory { get; }
    public bool ShowInventoryTab { get; }
    
    public string ConnectionStatusText => IsConnected ? "Connected" : "Service unavailable";

    [ObservableProperty]
    private string _statusMessage = "Initializing...";

    public MainViewModel(
        CatalogViewModel catalog,
        InventoryViewModel inventory,
        IPipeClient pipeClient,
        IOptions<KioskOptions> options,
        ILogger logger)
    {
        Catalog = catalog;
        Inventory = inventory;
        // Read once here; the property has no setter, so the tab's visibility is fixed for this
        // instance.
        ShowInventoryTab = options.Value.WinGetSupport;
        _pipeClient = pipeClient;
        _logger = logger.ForContext<MainViewModel>();
        
        // Mirror the catalog's status message
        Catalog.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CatalogViewModel.StatusMessage))
            {
                StatusMessage = Catalog.StatusMessage;
            }
        };
    }

    public async Task ConnectToPipeAsync()
    {
        // Calling this again cancels and disposes the previous source, so an earlier loop still
        // retrying ends.
        _connectionCts?.Cancel();
        _connectionCts?.Dispose();
        _connectionCts = new CancellationTokenSource();
        var cancellationToken = _connectionCts.Token;

        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                _logger.Information("Attempting to connect to pipe service...");
                var connected = await _pipeClient.ConnectAsync(cancellationToken).ConfigureAwait(false);

                if (connected)
                {
                    // After ConfigureAwait(false) this may run on a pool thread, so bound
                    // properties are set on the UI thread; if Application.Current is null the
                    // update is skipped.
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        IsConnected = true;
                        StatusMessage = "Ready";
                    });

                    _logger.Information("Successfully connected to pipe service");
                    break;  // Exit retry loop on successful connection
                }

                // A false result falls through to the same disconnected-and-wait path as a thrown
                // error.
                _logger.Warning("Failed to connect to pipe service, retrying in 10 seconds...");
            }
            catch (OperationCanceledException)
            {
                break;  // Exit on cancellation
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Error connecting to pipe service");
            }

            Application.Current?.Dispatcher.Invoke(() =>
            {
                IsConnected = false;
                StatusMessage = "Service unavailable - retrying...";
            });

            try
            {
                // The wait observes the token, so cancellation ends it at once rather than after
                // up to 10 seconds.
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;  // Exit on cancellation
            }
        }
    }

    public void StopConnection()
    {
        _connectionCts?.Cancel();
        _connectionCts?.Dispose();
        // Set to null so a later call here or in ConnectToPipeAsync skips Cancel and Dispose on
        // this source.
        _connectionCts = null;
    }
}
